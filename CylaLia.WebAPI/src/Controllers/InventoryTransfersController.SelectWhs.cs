/*
 * Answers a PUT by building the warehouse-selection workflow for an inventory transfer item. The
 * posted item is swapped for its cached version. Its values are copied into a new item built from
 * the stock-counting business object definition: item code and transaction always, and DistNumber,
 * UoM and BarCode only when present. That new item loads the common SelectWhs workflow, which is
 * returned as the HTTP response.
 */
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut]
        [Route("api/Inventorytransfers/selectwhs")]
        public HttpResponseMessage selectwhs(BusinessItem bi, string selectedOption = "", string defaultItemCode = "", string creatorType = "")
        {
            HttpResponseMessage response = new HttpResponseMessage();

            IBOCacheService boCacheService = RootWorkItem.Services.Get<IBOCacheService>();

            // All later reads of WhsCode, ItemCode and the other fields use this cached item, not
            // the posted one.
            bi = boCacheService.GetCachedBO(bi);

            string BOPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
            string worflowsPath = Path.Combine(FileTools.GetWorkflowFolder(), "Common/SelectWhs.xml");

            Dictionary<string, object> properties = new Dictionary<string, object>();
            BusinessObject _bo = GetBusinessObject(BOPath, properties, "additem");

            BusinessItem businessWorkflowItem = new BusinessItem(_bo);

            string whsCode = bi["WhsCode"];
            string itemCode = bi["ItemCode"];
            // DocEntry -1 and an empty DistNumber are the defaults. DistNumber is replaced only
            // when the item's manage type is "B" and the source header has a DistNumber property.
            businessWorkflowItem["DocEntry"] = -1;
            businessWorkflowItem["ItemCode"] = itemCode;
            businessWorkflowItem["DistNumber"] = "";
            businessWorkflowItem["TransactionWMS"] = bi["TransactionWMS"];

            // The comparison ignores case, so "b" also matches.
            if (ItemsExtensions.GetManageType(Connection, itemCode).Equals("B", StringComparison.InvariantCultureIgnoreCase))
                if (bi.Header.Exists((CylaLia.WebAPI.Model.BusinessItem.BusinessProperty prp) => prp.Name.Equals("DistNumber")))
                    businessWorkflowItem["DistNumber"] = bi["DistNumber"];
            businessWorkflowItem["ShowWarehouses"] = true;
            if (bi.Header.Exists((BusinessProperty prp) => prp.Name.Equals("UoM")))
                businessWorkflowItem["UoM"] = bi["UoM"];
            if (bi.Header.Exists((BusinessProperty prp) => prp.Name.Equals("BarCode")))
                businessWorkflowItem["BarCode"] = bi["BarCode"];
            // When the warehouse code is null or empty, neither WhsCode nor ShowBinEntry is set,
            // so only ShowWarehouses is true.
            if (!string.IsNullOrEmpty(whsCode))
            {
                businessWorkflowItem["WhsCode"] = whsCode;
                if (WarehouseExtensions.BinEnabled(Connection, whsCode))
                    businessWorkflowItem["ShowBinEntry"] = true;
            }

            Workflow workflow = GetWorkflow(worflowsPath, businessWorkflowItem);

            response = ResponseTools.GetWorkflowResponse(workflow);

            return response;
        }
    }
}
