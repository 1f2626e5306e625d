namespace CylaLia.WMS.API.BusinessObjects.InventoryCounting.Header
{
    /// State of a WMS stock counting header (@CT_WMS_OSCH.U_Status: 'I' in process, 'C' closed).
    public enum StatusType
    {
        InProcess,
        Closed
    }
}
