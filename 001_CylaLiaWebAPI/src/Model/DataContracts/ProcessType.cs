namespace CylaLia.WebAPI.Model.DataContracts
{
    /// The process a receipt document is opened for (CMP, the completion of a production order).
    public enum ProcessType
    {
        CMP
    }
}
