using System;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.Tools;
using CylaLia.WebAPI.Model.Tools.Shelves;
using System.Net.Http;
using CylaLia.Core2.Serialization;
using static CylaLia.WebAPI.Model.Tools.BusinessItemBuilderTool;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Http;
using CylaLia.WebAPI.Model.BusinessItem.Base.ValidRule;
using CylaLia.WebAPI.Model.BaseLayerModels;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using CylaLia.ProcessForce.API.Documents;
using static CylaLia.WebAPI.Model.BusinessItem.BusinessItemWorkflow;
using CylaLia.WebAPI.Model.Barcodes;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : Base.BaseController
    {
        private System.Net.Http.HttpResponseMessage GetItemDetailsWorkflow(BusinessItem value, int lineNum)
        {
            // Shortcut applies only when the config flag does not force manual quantity, the
            // workflow is StockCounting (any case), the item has no batch number (null or empty)
            // and the header quantity is above zero. Zero or negative quantity falls through to
            // the normal details step.
            if (!CustomConfiguration.ReadBoolValue("StockCountingForceManualQty") && value.WorkflowID.Equals("StockCounting", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(value["DistNumber"]) &&  value.Header.GetValue<double>("Quantity") > 0)
            {
                // Adds the batch to the count document named by the header DocEntry, skipping the
                // item-details step.
                return AddBatch(value, value.Header.GetValue<int>("DocEntry"), lineNum);
            }
            return Workflow(value, "itemdetails", lineNum);
        }
    }
}
