using System;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.Documents;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : Base.BaseController
    {
        private System.Net.Http.HttpResponseMessage GetItemDetailsWorkflow(BusinessItem value, int lineNum)
        {
            // Shortcut applies only when the config flag does not force manual quantity, the
            // workflow is StockCounting (any case), the item has no batch number (null or empty)
            // and is not batch-managed, and the header quantity is above zero. Zero or negative
            // quantity, or a batch item without its batch, falls through to the normal details step.
            if (!CustomConfiguration.ReadBoolValue("StockCountingForceManualQty") && value.WorkflowID.Equals("StockCounting", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(value["DistNumber"]) && !Connection.GetManageType(value.GetValue<string>("ItemCode", null)).Equals("B", StringComparison.InvariantCultureIgnoreCase) &&  value.Header.GetValue<double>("Quantity") > 0)
            {
                // Adds the batch to the count document named by the header DocEntry, skipping the
                // item-details step.
                return AddBatch(value, value.Header.GetValue<int>("DocEntry"), lineNum);
            }
            return Workflow(value, "itemdetails", lineNum);
        }
    }
}
