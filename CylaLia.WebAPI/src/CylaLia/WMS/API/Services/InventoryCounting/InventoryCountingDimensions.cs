/*
 * Holds a counting line's project and five costing codes, and copies onto a line only the values
 * that are set, so a null leaves the line's own code as it is.
 */
namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// The project and dimensions (cost-accounting codes 1-5) a stock counting line gets from the StockCounting dimension SQLs.
    public class InventoryCountingDimensions
    {
        public string Project { get; set; }
        public string[] CostingCodes { get; } = new string[5];

        public void ApplyTo(CylaLia.BaseLayer.DI.InventoryCountingLine line)
        {
            if (Project != null) line.ProjectCode = Project;
            // Index 0 goes to CostingCode and 1 to 4 to CostingCode2 to 5, so setting only
            // CostingCodes[2] changes CostingCode3 alone.
            if (CostingCodes[0] != null) line.CostingCode = CostingCodes[0];
            if (CostingCodes[1] != null) line.CostingCode2 = CostingCodes[1];
            if (CostingCodes[2] != null) line.CostingCode3 = CostingCodes[2];
            if (CostingCodes[3] != null) line.CostingCode4 = CostingCodes[3];
            if (CostingCodes[4] != null) line.CostingCode5 = CostingCodes[4];
        }
    }
}
