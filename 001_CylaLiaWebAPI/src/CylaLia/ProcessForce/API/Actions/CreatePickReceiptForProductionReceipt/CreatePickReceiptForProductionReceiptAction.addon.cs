using System;
using System.Threading.Tasks;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Errors;
using ProductionReceiptToPick = CylaLia.WebAPI.Model.ProcessForce.CreatePickReceiptForProductionReceipt;

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    public partial class CreatePickReceiptForProductionReceiptAction
    {
        public ProductionReceiptToPick ProductionReceipt { get; set; }

        public event EventHandler<ProcessErrorEventArgs> OnErrorOccured;

        public Task<bool> ProcessAsync(out ProductionReceiptToPick result)
        {
            result = ProductionReceipt;
            try
            {
                foreach (int docEntry in ProductionReceipt.ManufacturingOrders)
                    AddManufacturingOrderDocEntry(docEntry);
                DoAction(out object newDocEntry);
                result.DocEntry = Convert.ToInt32(newDocEntry);
                result.DocNum = conn.ExecuteScalar<int>("SELECT \"DocNum\" FROM \"@CT_PF_OPRE\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(result.DocEntry));
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                OnErrorOccured?.Invoke(this, new ProcessErrorEventArgs(ErrorType.Validation, -1, e.Message));
                return Task.FromResult(false);
            }
        }
    }
}
