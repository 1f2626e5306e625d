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
    }
}
