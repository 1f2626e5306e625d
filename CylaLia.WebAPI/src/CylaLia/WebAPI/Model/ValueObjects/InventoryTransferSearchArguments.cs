using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.ValueObjects
{
    /// A search for stock transfers: the condition (SQL on the transfer's values, @NAME for the values added), whether lines are read too, and the order.
    public class InventoryTransferSearchArguments
    {
        public InventoryTransferSearchArguments(string condition, bool withLines, OrderBy orderBy)
        {
            Condition = condition;
            WithLines = withLines;
            OrderBy = orderBy;
        }

        public string Condition { get; }
        public bool WithLines { get; }
        public OrderBy OrderBy { get; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        public void Add(string name, object value) => Parameters[name] = value;
    }
}
