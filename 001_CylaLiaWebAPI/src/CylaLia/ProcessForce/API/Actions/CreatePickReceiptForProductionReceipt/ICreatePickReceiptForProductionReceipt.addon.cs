using System;
using System.Threading.Tasks;
using CylaLia.ProcessForce.API.Errors;
using ProductionReceiptToPick = CylaLia.WebAPI.Model.ProcessForce.CreatePickReceiptForProductionReceipt;

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    public partial interface ICreatePickReceiptForProductionReceipt
    {
        /// The production receipt the pick receipt is made for (ProcessAsync).
        ProductionReceiptToPick ProductionReceipt { get; set; }

        event EventHandler<ProcessErrorEventArgs> OnErrorOccured;

        /// Makes one new pick receipt for ProductionReceipt's manufacturing orders; result: ProductionReceipt with its DocEntry and DocNum.
        /// False, after OnErrorOccured, when it can't.
        Task<bool> ProcessAsync(out ProductionReceiptToPick result);
    }
}
