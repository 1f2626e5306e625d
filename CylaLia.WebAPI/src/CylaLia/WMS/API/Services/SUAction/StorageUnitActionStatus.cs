namespace CylaLia.WMS.API.Services.SUAction
{
    /// State of a storage-unit action (U_Status): O open, D done, C cancelled.
    public enum StorageUnitActionStatus
    {
        Open, Done, Cancelled
    }
}
