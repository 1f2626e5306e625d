namespace CylaLia.WebAPI.Model
{
    /// Which items a WMS movement takes: SerialAndBatch all of them, with their batches and serial numbers.
    public enum WMSObjectTypes
    {
        SerialAndBatch
    }
}
