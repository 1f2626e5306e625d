namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// What the counting screens show of an item: its name, inventory unit and the code of a bin.
    public interface IItemDetails
    {
        string ItemName { get; }
        string Uom { get; }
        string GetBinCode(string binAbs);
    }
}
