using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;
using NLog;

namespace CylaLia.WebAPI.Tools
{
    /// The service's goods label printing flow: the strategies modules register; without one, the callers print the labels themselves.
    public class PrintGoodsFlow : IPrintGoodsFlow
    {
        private static readonly Logger log = LogManager.GetLogger("CylaLia WMS Server");
        private readonly Dictionary<string, IPrintGoodsStrategy> strategies = new Dictionary<string, IPrintGoodsStrategy>();

        public void Register(string name, IPrintGoodsStrategy strategy) => strategies[name ?? ""] = strategy;

        public bool GetBaseOrDefaultFlowStrategy(string name, out IPrintGoodsStrategy strategy)
        {
            if (!strategies.TryGetValue(name ?? "", out strategy)) strategies.TryGetValue("", out strategy);
            return strategy != null;
        }

        public void PrintGoodsLabels(BusinessItemGroup success, string printerName)
        {
            if (GetBaseOrDefaultFlowStrategy("", out var strategy)) strategy.PrintGoodsLabels(success, printerName);
            else log.Warn($"No goods label printing strategy: labels of {success["ItemCode"]} not printed on {printerName}");
        }
    }
}
