using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.StorageUnit
{
    /// The batch of a storage-unit line (its BatchNumber, the line's quantity), saved as a sub line of its content row.
    public class BatchDetail : SubBusinessItemContainer
    {
        public BatchDetail(StorageUnitLine line)
        {
            this["DistNumber"] = line.GetValue<string>("BatchNumber") ?? "";
            this["Quantity"] = line.GetValue<double>("Quantity");
            this["ManageType"] = "B";
        }
    }
}
