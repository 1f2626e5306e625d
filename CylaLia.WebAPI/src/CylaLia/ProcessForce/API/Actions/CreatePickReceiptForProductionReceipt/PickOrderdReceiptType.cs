namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    /// What a pick receipt is made for.
    public enum PickOrderdReceiptType
    {
        ProductionReceipt,
        AddNewManufacturingOrder
    }
}
