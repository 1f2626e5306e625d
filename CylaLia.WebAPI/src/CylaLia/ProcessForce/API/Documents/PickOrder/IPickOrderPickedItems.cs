namespace CylaLia.ProcessForce.API.Documents.PickOrder
{
    /// A picked line of a pick order: the material line (U_ReqItmLn) it is for, its batch or serial and quantity.
    public interface IPickOrderPickedItems
    {
        int U_LineNum { get; set; }
        int U_ReqItmLn { get; set; }
        string U_ItemCode { get; set; }
        double U_Quantity { get; set; }
        string U_BnDistNumber { get; set; }
        string U_SnDistNumber { get; set; }
        int U_SnSysNumber { get; set; }
    }
}
