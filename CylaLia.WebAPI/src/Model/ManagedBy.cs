namespace CylaLia.WebAPI.Model
{
    /// How an item's stock is kept: by bin/warehouse only, by serial numbers or by batches.
    public enum ManagedBy
    {
        Bin,
        SerialNumber,
        BatchNumber
    }
}
