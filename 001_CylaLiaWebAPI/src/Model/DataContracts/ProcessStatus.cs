namespace CylaLia.WebAPI.Model.DataContracts
{
    /// The state of a receipt document's production order (Released when the order is released).
    public enum ProcessStatus
    {
        Released = 1
    }
}
