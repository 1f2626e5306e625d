namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    /// Makes a pick receipt for the products of manufacturing orders (or adds them to one: DoAction(ref IPickReceipt)).
    public partial interface ICreatePickReceiptForProductionReceipt
    {
        PickOrderdReceiptType ReceiptType { get; set; }
        void AddManufacturingOrderDocEntry(int docEntry);

        /// Adds a new pick receipt with a line for each order's product; newDocEntry its DocEntry.
        void DoAction(out object newDocEntry);
    }
}
