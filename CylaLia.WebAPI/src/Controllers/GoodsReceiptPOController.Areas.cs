/*
 * Web API endpoints for the goods receipt PO flow that open and close an "area" on a document
 * business item and build a warehouse-selection workflow. selectwhs copies fields from the posted
 * item into a new business item and returns the SelectWhs workflow built from it. OpenArea loads
 * the cached copy of the posted item, looks up the license plate for an SU or item code, fills
 * header values from it, writes the item back to the cache and returns a thinned copy. CloseArea,
 * SetFirst and DocDetailBackPressed only reset the header flags EnableArea, AreaInfo and
 * AreaInfoStatus on the item the client sends, and echo it back as JSON.
 */
using System;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.Managers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.BOCache;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Pairs a result payload with an integer code telling what kind of payload Content holds.
        /// </summary>
        private class AddSUReturnType
        {
            public dynamic Content;

            public int ContentType;
        }

        /// ContentType of an AddSUReturnType whose Content is a finished response.
        private static class AddSUReturnTypeContentType
        {
            public const int Response = 1;
        }

        /// <summary>
        /// XmlSerializer instances are built once per type and kept static, because constructing
        /// one is costly.
        /// </summary>
        private static XmlSerializer serWorkflow = new XmlSerializer(typeof(Workflow));

        private static XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Workflow));

        private static XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(BusinessObject));

        private static NLog.Logger _log = NLog.LogManager.GetLogger("CylaLia WMS Server");

        [HttpPut]
		[Route("api/GoodsReceiptPO/selectwhs")]
		public HttpResponseMessage selectwhs(BusinessItemPlaceholder value, string selectedOption = "", string defaultItemCode = "", string creatorType = "")
		{
			HttpResponseMessage wrappedContent = new HttpResponseMessage();
			// The placeholder must carry at least two items or indexing throws; only the first
			// supplies values below.
			BusinessItem item = value.BusinessItems[0];
			BusinessItem iswms = value.BusinessItems[1];
			string boPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
			string wfpath = Path.Combine(FileTools.GetWorkflowFolder(), "GoodsReceipt/SelectWhs.xml");
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			// The new item is shaped by the BOStockCounting business object, with an empty update
			// map and the "additem" key.
			BusinessObject bo = GetBusinessObject(boPath, toUpdate, "additem");
			BusinessItem businessItems = new BusinessItem(bo);
			string fromWhsCode = item["WhsCode"];
			string itemCode = item["ItemCode"];
			businessItems["DocEntry"] = -1;
			businessItems["ItemCode"] = itemCode;
			// DistNumber starts empty so the property exists even when the item is not
			// batch-managed.
			businessItems["DistNumber"] = "";
			businessItems["TransactionWMS"] = item["TransactionWMS"];
			// The batch number is copied only when the item's manage type is "B" (any case) and
			// the source header actually has DistNumber.
			if (ItemsExtensions.GetManageType(base.Connection, itemCode).Equals("B", StringComparison.InvariantCultureIgnoreCase) && ((BusinessItemBase)item).Header.Exists((BusinessProperty prp) => prp.Name.Equals("DistNumber")))
			{
				businessItems["DistNumber"] = item["DistNumber"];
			}
			businessItems["ShowWarehouses"] = true;
			// UoM and BarCode are copied only when the source header carries them.
			if (((BusinessItemBase)item).Header.Exists((BusinessProperty prp) => prp.Name.Equals("UoM")))
			{
				businessItems["UoM"] = item["UoM"];
            }
            if (((BusinessItemBase)item).Header.Exists((BusinessProperty prp) => prp.Name.Equals("BarCode")))
            {
                businessItems["BarCode"] = item["BarCode"];
            }
            // With no source warehouse, WhsCode is left unset and bin entry stays hidden.
            if (!string.IsNullOrEmpty(fromWhsCode))
			{
				businessItems["WhsCode"] = fromWhsCode;
				// ShowBinEntry is raised only for a warehouse with bin locations enabled.
				if (WarehouseExtensions.BinEnabled(Connection, fromWhsCode))
				{
					businessItems["ShowBinEntry"] = true;
				}
			}
			Workflow workflow = GetWorkflow(wfpath, businessItems);
			wrappedContent = ResponseTools.GetWorkflowResponse(workflow);
			return wrappedContent;
		}

		[HttpPut]
        [Route("api/GoodsReceiptPO/OpenArea")]
        public HttpResponseMessage OpenArea(BusinessItemPlaceholder items, bool skipAreaCode = false)
        {
            BusinessItem initItem = items.BusinessItems[0];
            BusinessItem parsed = items.BusinessItems[1];

            IBOCacheService boCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();

            // Replaces the client's copy with the cached business object, so every change below
            // applies to the cached state.
            initItem = boCacheService.GetCachedBO(initItem);
            initItem.Header["EnableArea"] = true;
            initItem.Header["AreaInfoStatus"] = true;
            // With skipAreaCode set, only the two flags above change and no license plate is
            // looked up.
            if (!skipAreaCode)
            {
                // The area code is the SUCode when the parsed item has one, otherwise its
                // ItemCode, trimmed; a SUCode of " 00123 " yields "00123".
                initItem.Header["EnableAreaCode"] = parsed.Header.Exists(k => k.Name.EqualsICIC("SUCode")) ? parsed.Header.GetValue<string>("SUCode").Trim() : parsed.Header.GetValue<string>("ItemCode").Trim();

                string areaCode = initItem.Header.GetValue<string>("EnableAreaCode").Trim();
                LicensePlate licensePlate = DocumentsTools.FindLicencePlate(initItem, areaCode);

                // Picks the first line of the first child collection that has an ItemType and
                // whose SUCode equals the area code exactly, case included.
                SubBusinessItemContainer line = initItem.Childs[0].Properties
                    .Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) &&
                                k.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) &&
                                k["SUCode"] == areaCode).FirstOrDefault();

                // ItemName takes the plate's SSCC only when both the line and the plate were
                // found.
                if (line != null && licensePlate != null)
                    line["ItemName"] = licensePlate["SSCC"];

                SubBusinessItemContainer subBusinessItemContainer = new SubBusinessItemContainer();
                // The plate's header properties become the source container for the header values
                // loaded by transaction type.
                subBusinessItemContainer.Properties.AddRange((IEnumerable<BusinessProperty>)licensePlate.Header);
                TransactionWMS transactionCode = (TransactionWMS)initItem.Header.GetValue<int>("TransactionWMS");
                NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(transactionCode, initItem, subBusinessItemContainer, this.Connection, licensePlate.UserFields);
                // When the loader left AreaInfo empty it falls back to "SU: <code>", e.g. "SU:
                // 00123".
                if (string.IsNullOrEmpty(initItem["AreaInfo"]))
                {
                    initItem.Header["AreaInfo"] = string.Format("SU: {0}", initItem.Header["EnableAreaCode"]);
                }
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            // The full item is stored in the cache before thinning, so the cache keeps everything
            // while the client gets the reduced copy.
            boCacheService.UpdateBO(initItem);
            initItem = boCacheService.ThinnerBO(initItem);

            response.Content = new ObjectContent<BusinessItem>(initItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/CloseArea")]
        public HttpResponseMessage CloseArea([FromBody] BusinessItem item, bool ignoreQuestion = false)
        {
            // Closing the area clears AreaInfo, then restores it from AreaInfoWhs when the header
            // has that property.
            item.Header["EnableArea"] = false;
            item.Header["AreaInfo"] = string.Empty;
            item.Header["AreaInfoStatus"] = true;
            if (item.Header.Exists(k => k.Name.EqualsICIC("AreaInfoWhs")))
                item.Header["AreaInfo"] = item.Header["AreaInfoWhs"];
                    
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            
            // Serialized with Newtonsoft into a string body, unlike OpenArea, which uses a JSON
            // media-type formatter.
            response.Content = new StringContent(JsonConvert.SerializeObject(item));

            return response;
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/SetFirst")]
        public HttpResponseMessage SetFirst([FromBody] BusinessItem item, bool ignoreQuestion = false)
        {
            // Only AreaInfoStatus changes; every other header value is echoed back unchanged.
            item.Header["AreaInfoStatus"] = false;

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            response.Content = new StringContent(JsonConvert.SerializeObject(item));
            return response;
        }
        
        [HttpPut]
        [Route("api/GoodsReceiptPO/DocDetailBackPressed")]
        public HttpResponseMessage DocDetailBackPressed(BusinessItem item)
        {
            var wmsConnection = Request.GetWMSConnection(true);
            // Drops all license plates and resets every area flag; the cache is not touched, so
            // only the returned item reflects this.
            item.LicensePlates.Clear();
            item["UseArea"] = false;
            item["EnableArea"] = false;
            item["EnableAreaCode"] = string.Empty;
            item["AreaInfo"] = string.Empty;
            item["AreaInfoStatus"] = false;
            

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
