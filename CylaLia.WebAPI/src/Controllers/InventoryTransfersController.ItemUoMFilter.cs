namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController
    {
        private sealed partial class ItemUoMFilter
        {
            /// The item and unit of measure a line must match (as LicensePlateFilter's).
            public string itemCode;

            public string uoM;
        }
    }
}
