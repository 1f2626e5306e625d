// Stand-in for the manufacturing add-on's API (ProcessForce, not to be had): what its actions share, and the factory the WMS gets them from.
using System;
using System.Collections.Generic;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForPickList;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionOrder;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt;
using CylaLia.ProcessForce.API.Errors;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.API
{
    /// The add-on's actions for a company: New gives the action of the interface asked for (null for one it doesn't have).
    public static class ProcessForceApi
    {
        private static readonly Dictionary<Type, Func<Company, object>> Actions = new Dictionary<Type, Func<Company, object>>
        {
            [typeof(ICreatePickReceiptForProductionOrder)] = c => new CreatePickReceiptForProductionOrderAction(c),
            [typeof(ICreatePickReceiptForProductionOrders)] = c => new CreatePickReceiptForProductionOrdersAction(c),
            [typeof(ICreatePickReceiptsByProductionReceipt)] = c => new CreatePickReceiptsByProductionReceiptAction(c),
            [typeof(ICreatePickReceiptsByPickLists)] = c => new CreatePickReceiptsByPickListsAction(c),
        };

        public static T New<T>(Company company) where T : class => Actions.TryGetValue(typeof(T), out var make) ? (T)make(company) : null;
    }

    /// An action of the add-on: its faults (the add-on's own checks, or the ERP refusing to save) go to OnErrorOccured.
    internal abstract class PickReceiptAction
    {
        private readonly Company company;

        protected PickReceiptAction(Company company)
        {
            this.company = company;
            Writer = new PickReceiptWriter(company);
        }

        internal PickReceiptWriter Writer { get; }

        public event EventHandler<ProcessErrorEventArgs> OnErrorOccured;

        /// Runs the step; false (and OnErrorOccured) when it fails.
        protected bool Try(Action step)
        {
            try
            {
                step();
                return true;
            }
            catch (ProcessException e)
            {
                OnErrorOccured?.Invoke(this, new ProcessErrorEventArgs(e.Type, e.Code, e.Message));
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                OnErrorOccured?.Invoke(this, new ProcessErrorEventArgs(ErrorType.Erp, company.GetLastErrorCode(), e.Message));
            }
            return false;
        }
    }
}
