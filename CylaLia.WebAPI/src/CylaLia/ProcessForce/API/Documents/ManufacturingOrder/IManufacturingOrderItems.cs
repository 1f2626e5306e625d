using CylaLia.ProcessForce.API.Enumerators;

namespace CylaLia.ProcessForce.API.Documents.ManufacturingOrder
{
    /// A line of a manufacturing order (@CT_PF_MOR1): a material (U_IssueType M manual, B backflush) and whether it is locked.
    public interface IManufacturingOrderItems
    {
        int U_LineNum { get; set; }
        string U_ItemCode { get; set; }
        string U_IssueType { get; set; }
        YesNoType U_Locked { get; set; }
        int U_LineID { get; }
        string U_WhsCode { get; }
        double U_PlannedQty { get; }
        double U_ActualQty { get; }
        double U_Result { get; }
        string U_OcrCode { get; }
        string U_OcrCode2 { get; }
        string U_OcrCode3 { get; }
        string U_OcrCode4 { get; }
        string U_OcrCode5 { get; }
        string U_Project { get; }
    }
}
