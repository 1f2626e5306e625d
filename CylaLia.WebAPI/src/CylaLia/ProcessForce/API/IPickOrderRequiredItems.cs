using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API
{
    /// A material line of a pick order: what to pick from which warehouse for which manufacturing order line.
    public interface IPickOrderRequiredItems
    {
        int U_LineNum { get; set; }
        string U_ItemCode { get; set; }
        string U_Revision { get; set; }
        string U_SrcWhsCode { get; set; }
        double U_PlannedQty { get; set; }
        double U_PickedQty { get; set; }
        double U_IssuedQty { get; set; }
        int U_BaseEntry { get; set; }
        int U_BaseLineNo { get; set; }
        string U_BPCode { get; set; }
        IUDFItems UDFItems { get; }
    }
}
