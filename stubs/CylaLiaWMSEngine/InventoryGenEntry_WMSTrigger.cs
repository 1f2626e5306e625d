// Stand-in for the WMS engine (a separate program, not to be had): its trigger of inventory postings takes the messages the
// service hands it and keeps them (Received) in the order given; it does none of the engine's work on them.
using System.Collections.Generic;
using System.Data;

namespace CylaLia
{
    /// Named values handed to the engine with a message.
    public class PropertyBag : Dictionary<string, object>
    {
    }
}

namespace CylaLiaWMSEngine.Triggers
{
    public class InventoryGenEntry_WMSTrigger
    {
        /// The messages given so far, with their parameters.
        public static List<(DataSet Message, CylaLia.PropertyBag Parameters)> Received { get; } = new List<(DataSet, CylaLia.PropertyBag)>();

        /// Takes the storage units to link to an internal warehouse reconciliation (a HeaderPackageSUComponent table).
        public void InternalWarehouseReconciliation(ref DataSet message, ref CylaLia.PropertyBag parameters)
        {
            lock (Received) Received.Add((message.Copy(), parameters));
        }
    }
}
