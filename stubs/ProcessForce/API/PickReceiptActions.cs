// Stand-in for the manufacturing add-on's API (ProcessForce, not to be had): its pick receipt actions, done on its tables (@CT_PF_OPRE and
// lines @CT_PF_PRE1-3) through the ERP stand-in. Each action's contract is split in two: what the caller reads back (the name without I)
// and what runs it (the I interface, which the caller gets from ProcessForceApi.New).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CylaLia.ProcessForce.API.Errors;
using CylaLia.ProcessForce.API.Structures.UDT;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionOrder
{
    public interface CreatePickReceiptForProductionOrder
    {
        CreatePickReceiptForProductionOrderHeader ProductionOrderCheched { get; set; }
        ObjectsWithError<CreatePickReceiptForProductionOrderHeader> ProductionOrdersWithError { get; }
    }

    /// Receives one manufacturing order's product on a pick receipt (the header's, or a new one).
    public interface ICreatePickReceiptForProductionOrder : CreatePickReceiptForProductionOrder
    {
        event EventHandler<ProcessErrorEventArgs> OnErrorOccured;
        Task<bool> ProcessAsync();
    }

    public interface CreatePickReceiptForProductionOrders
    {
        List<CreatePickReceiptForProductionOrderHeader> ProductionOrdersCheched { get; set; }
        ObjectsWithError<CreatePickReceiptForProductionOrderHeader> ProductionOrdersWithError { get; }
    }

    /// Receives each order of the list; an order that fails is reported and the others go on.
    public interface ICreatePickReceiptForProductionOrders : CreatePickReceiptForProductionOrders
    {
        event EventHandler<ProcessErrorEventArgs> OnErrorOccured;
        bool Process();
    }

    internal class CreatePickReceiptForProductionOrderAction : PickReceiptAction, ICreatePickReceiptForProductionOrder
    {
        public CreatePickReceiptForProductionOrderAction(Company company) : base(company) { }

        public CreatePickReceiptForProductionOrderHeader ProductionOrderCheched { get; set; }
        public ObjectsWithError<CreatePickReceiptForProductionOrderHeader> ProductionOrdersWithError { get; } = new ObjectsWithError<CreatePickReceiptForProductionOrderHeader>();

        public Task<bool> ProcessAsync() => Task.FromResult(Try(() => Writer.Receive(ProductionOrderCheched)));
    }

    internal class CreatePickReceiptForProductionOrdersAction : PickReceiptAction, ICreatePickReceiptForProductionOrders
    {
        public CreatePickReceiptForProductionOrdersAction(Company company) : base(company) { }

        public List<CreatePickReceiptForProductionOrderHeader> ProductionOrdersCheched { get; set; } = new List<CreatePickReceiptForProductionOrderHeader>();
        public ObjectsWithError<CreatePickReceiptForProductionOrderHeader> ProductionOrdersWithError { get; } = new ObjectsWithError<CreatePickReceiptForProductionOrderHeader>();

        public bool Process()
        {
            bool all = true;
            foreach (var order in ProductionOrdersCheched)
                all &= Try(() => Writer.Receive(order));
            return all;
        }
    }
}

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    public interface CreatePickReceiptsByProductionReceipt
    {
        List<CreatePickReceiptForProductionOrderHeader> ProductionOrdersChechedBy { get; set; }
        List<CreatePickReceiptForProductionOrderHeader> ProductionOrdersCheched { get; }
        ObjectsWithError<CreatePickReceiptForProductionOrderHeader> ProductionOrdersWithError { get; }
    }

    /// Receives the orders of ProductionOrdersChechedBy one by one into ProductionOrdersCheched, stopping at the first that fails.
    public interface ICreatePickReceiptsByProductionReceipt : CreatePickReceiptsByProductionReceipt
    {
        event EventHandler<ProcessErrorEventArgs> OnErrorOccured;
        Task<bool> ProcessAsync();
    }

    internal class CreatePickReceiptsByProductionReceiptAction : PickReceiptAction, ICreatePickReceiptsByProductionReceipt
    {
        public CreatePickReceiptsByProductionReceiptAction(Company company) : base(company) { }

        public List<CreatePickReceiptForProductionOrderHeader> ProductionOrdersChechedBy { get; set; } = new List<CreatePickReceiptForProductionOrderHeader>();
        public List<CreatePickReceiptForProductionOrderHeader> ProductionOrdersCheched { get; } = new List<CreatePickReceiptForProductionOrderHeader>();
        public ObjectsWithError<CreatePickReceiptForProductionOrderHeader> ProductionOrdersWithError { get; } = new ObjectsWithError<CreatePickReceiptForProductionOrderHeader>();

        public Task<bool> ProcessAsync()
        {
            foreach (var order in ProductionOrdersChechedBy)
            {
                if (!Try(() => Writer.Receive(order)))
                    return Task.FromResult(false);
                ProductionOrdersCheched.Add(order);
            }
            return Task.FromResult(true);
        }
    }
}

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForPickList
{
    public interface CreatePickReceiptsByPickLists
    {
        List<CreatePickReceiptForPickListHeader> PickListsCheched { get; set; }
        ObjectsWithError<CreatePickReceiptForPickListHeader> PickListsWithError { get; }
    }

    /// Makes a pick receipt for each pick order of PickListsCheched, which then holds those done, stopping at the first that fails.
    public interface ICreatePickReceiptsByPickLists : CreatePickReceiptsByPickLists
    {
        event EventHandler<ProcessErrorEventArgs> OnErrorOccured;
        Task<bool> ProcessAsync();
    }

    internal class CreatePickReceiptsByPickListsAction : PickReceiptAction, ICreatePickReceiptsByPickLists
    {
        public CreatePickReceiptsByPickListsAction(Company company) : base(company) { }

        public List<CreatePickReceiptForPickListHeader> PickListsCheched { get; set; } = new List<CreatePickReceiptForPickListHeader>();
        public ObjectsWithError<CreatePickReceiptForPickListHeader> PickListsWithError { get; } = new ObjectsWithError<CreatePickReceiptForPickListHeader>();

        public Task<bool> ProcessAsync()
        {
            var pickLists = PickListsCheched;
            PickListsCheched = new List<CreatePickReceiptForPickListHeader>();
            foreach (var pickList in pickLists)
            {
                if (!Try(() => Writer.ReceivePickOrder(pickList)))
                    return Task.FromResult(false);
                PickListsCheched.Add(pickList);
            }
            return Task.FromResult(true);
        }
    }
}
