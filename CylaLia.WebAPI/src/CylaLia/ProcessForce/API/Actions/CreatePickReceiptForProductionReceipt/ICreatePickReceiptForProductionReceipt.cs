using System;
using System.Threading.Tasks;
using CylaLia.ProcessForce.API.Errors;
using ProductionReceiptToPick = CylaLia.WebAPI.Model.ProcessForce.CreatePickReceiptForProductionReceipt;

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    /// Makes a pick receipt for the products of manufacturing orders (or adds them to one: DoAction(ref IPickReceipt)).
    public partial interface ICreatePickReceiptForProductionReceipt
    {
        PickOrderdReceiptType ReceiptType { get; set; }
        void AddManufacturingOrderDocEntry(int docEntry);

        /// Adds a new pick receipt with a line for each order's product; newDocEntry its DocEntry.
        void DoAction(out object newDocEntry);

        /// The production receipt the pick receipt is made for (ProcessAsync).
        ProductionReceiptToPick ProductionReceipt { get; set; }

        event EventHandler<ProcessErrorEventArgs> OnErrorOccured;

        /// Makes one new pick receipt for ProductionReceipt's manufacturing orders; result: ProductionReceipt with its DocEntry and DocNum.
        /// False, after OnErrorOccured, when it can't.
        Task<bool> ProcessAsync(out ProductionReceiptToPick result);
    }
}
