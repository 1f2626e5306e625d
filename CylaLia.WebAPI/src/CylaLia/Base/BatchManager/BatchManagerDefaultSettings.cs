namespace CylaLia.Base.BatchManager
{
    /// The batch queue manager's defaults: every supported transaction, and copying batches of all warehouses and bins.
    public class BatchManagerDefaultSettings
    {
        public bool AllTransaction { get; set; }
        public bool CopyAllWhsAndBin { get; set; }
    }
}
