using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.StorageUnit
{
    /// The serial number of a storage-unit line (its SerialNumber, one piece), saved as a sub line of its content row.
    public class SerialNumberDetail : SubBusinessItemContainer
    {
        public SerialNumberDetail(StorageUnitLine line)
        {
            this["DistNumber"] = line.GetValue<string>("SerialNumber") ?? "";
            this["Quantity"] = 1d;
            this["ManageType"] = "S";
        }
    }
}
