namespace CylaLia.WebAPI.Model.Helper
{
    /// Whether a storage unit scanned onto a delivery reserves its content for the document (setting DeliverySUMaterialReservationLevel).
    public enum DeliverySUMaterialReservationLevel
    {
        Default,
        DoNotReserve
    }
}
