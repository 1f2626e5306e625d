using CylaLia.WebAPI.Model.BusinessItem;
using NLog;

namespace CylaLia.WebAPI.Tools
{
    /// The service's goods label printing flow: it has no printing strategy of its own, so the callers print the labels themselves.
    public class PrintGoodsFlow : IPrintGoodsFlow
    {
        private static readonly Logger log = LogManager.GetLogger("CylaLia WMS Server");

        public bool GetBaseOrDefaultFlowStrategy(string name, out IPrintGoodsStrategy strategy)
        {
            strategy = null;
            return false;
        }

        /// Without a strategy the labels the caller could not print stay unprinted, and the log says so.
        public void PrintGoodsLabels(BusinessItemGroup success, string printerName) =>
            log.Warn($"No goods label printing strategy: labels of {success["ItemCode"]} not printed on {printerName}");
    }
}
