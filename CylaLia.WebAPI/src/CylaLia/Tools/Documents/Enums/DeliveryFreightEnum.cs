namespace CylaLia.Tools.Documents.Enums
{
    /// Whether a delivery copies the base document's freight: never, on every delivery, or on the first delivery only.
    public enum DeliveryFreightEnum
    {
        None = 0, UseFromAllDeliveries = 1, EachDelivery = 1, UseFromFirstDelivery = 2, FirstDelivery = 2
    }
}
