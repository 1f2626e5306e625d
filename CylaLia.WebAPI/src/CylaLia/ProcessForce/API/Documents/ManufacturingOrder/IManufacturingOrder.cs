using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Enumerators;

namespace CylaLia.ProcessForce.API.Documents.ManufacturingOrder
{
    /// A manufacturing order of the add-on (@CT_PF_OMOR): the product, its warehouse and quantity, status and lines.
    public interface IManufacturingOrder : IUDOBean
    {
        string U_ItemCode { get; }
        string U_Warehouse { get; }
        double U_PlannedQty { get; }
        ManufacturingOrderStatus U_Status { get; set; }
        ManufacturingOrderItems Items { get; }
    }
}
