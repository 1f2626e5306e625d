/*
 * Serves the Web API endpoints of a warehouse stock-counting flow. One endpoint saves a counting
 * to SAP after a confirmation round trip. The others set or clear the warehouse and bin fields of
 * a business item and send it back to the client as JSON. SaveToSAP checks that the counting is
 * still open in the SAP database, may fill storage unit content first, and then writes through
 * SaveToOINC. The other endpoints share the WhsCode, BinAbsEntry and AreaInfo fields, and use -1
 * and empty text as the unselected state.
 */
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

using CylaLia.WebAPI.Model.Placeholders;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : BaseController
    {
        [HttpPut, HttpPost]
        [Route("api/stockcountingwms/savetosap")]
        public HttpResponseMessage SaveToSAP(BusinessItem bi, string code, bool ignoreQuestion = false)
        {
            WMSConnection Connection = this.Connection;
            // Without ignoreQuestion the call returns only the translated Yes/No confirmation and
            // saves nothing, so the client must call again with ignoreQuestion true to save.
            if (!ignoreQuestion)
            {
                var questoin = Translator.Translate("Save Stock Counting to SAP?");
                var no = Translator.Translate("No");
                var yes = Translator.Translate("Yes");
                return ResponseTools.GetConfirmationResponse(questoin, yes, no);
            }

            var service = new InventoryCountingQueries(Connection.IsHana);
            var countInSapDB = service.GetStockCountingOpenHeadersCount(Connection.Token, code);
            // A count of zero or less means no open header exists for this code, so the call stops
            // with an error before any service is built or data is written.
            if (countInSapDB <= 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("This Stock Counting is closed in SAP"));
            }
            var stockCountingService = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, Connection);
            var autoFilling = CustomConfiguration.ReadBoolValue("StockCountingFillSUContentDuringSavingToSAP");

            // When the configuration flag is on, each storage unit the service reports as needing
            // auto-fill has content added through AddSuContent, using the warehouse and bin from
            // its info.
            if (autoFilling)
            {
                var sus = stockCountingService.GetSURequiredToBeAutoFilled();
                foreach (var su in sus)
                {
                    var suInfo = stockCountingService.GetSUInfo(su);
                    AddSuContent(su, suInfo.Whs, suInfo.BinAbs, stockCountingService, service, code, Connection.Token, Connection.IsHana);
                    // The unit's auto-fill flag is cleared once content has been added for it.
                    suInfo.AutoFillSUContent = false;
                }
            }
            stockCountingService.SaveToOINC(Connection.Token, Connection.IsHana);
            // Success is reported as 201 Created with a translated message rather than the saved
            // data.
            var response = new HttpResponseMessage(HttpStatusCode.Created);//201
            response.Content = new StringContent(Translator.Translate("Save successfull"));
            return response;
        }

        [HttpPut]
        [Route("api/stockcountingwms/SaveWhsAfterSUAdd")]
        public HttpResponseMessage SaveWhsAfterSUAdd(BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage();

            // Expects at least two business items: index 0 is the item to update and index 1 holds
            // the chosen warehouse and bin; with fewer, the indexing fails.
            var selectedBusinessItem = value.BusinessItems[0];
            var container = value.BusinessItems[1];
            string whsCode = container["WhsCode"];
            int binAbs = container["BinAbsEntry"];
            // A bin entry of zero or less means no bin, so the bin code lookup is skipped and
            // empty text goes into the area info.
            string binAbsCode = binAbs <= 0 ? string.Empty : Connection.BinCode(binAbs);
            selectedBusinessItem["WhsCode"] = whsCode;
            selectedBusinessItem["BinAbsEntry"] = binAbs;
            selectedBusinessItem["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(whsCode, binAbsCode);

            response.Content = new ObjectContent<BusinessItem>(selectedBusinessItem, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, HttpPost]
        [Route("api/stockcountingwms/detailsBackPressed")]
        public HttpResponseMessage DetailsBackPressed(BusinessItem value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Puts the item back into the unselected state: empty warehouse, bin -1 and empty area
            // text.
            value["WhsCode"] = string.Empty;
            value["BinAbsEntry"] = -1;
            value["AreaInfo"] = string.Empty;
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, HttpPost]
        [Route("api/stockcountingwms/setwhsonenterdocument")]
        public HttpResponseMessage SetWhsOnEnterDocument(BusinessItem value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // These defaults stay when the document has no warehouse and bin; the area text then
            // shows the translated "Warehouse not selected" inside angle brackets.
            value["WhsCode"] = string.Empty;
            value["BinAbsEntry"] = -1;
            value["AreaInfo"] = $"<{Translator.Translate("Warehouse not selected")}>";
            string code = value["Code"];
            var service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, Connection);
            var whsAndBin = service.GetDocumentWhsAndBin();
            if (whsAndBin != null)
            {
                var warehouse = whsAndBin.WhsCode;
                // A null or empty bin string becomes -1, so no bin code is looked up; "15" parses
                // to 15 and its code is fetched, while a non-numeric string makes Int32.Parse
                // throw.
                var binAbsEntry = String.IsNullOrEmpty(whsAndBin.BinAbsEntry) ? -1 : Int32.Parse(whsAndBin.BinAbsEntry);
                var binAbsCode = binAbsEntry <= 0 ? string.Empty : Connection.BinCode(binAbsEntry);
                value["WhsCode"] = warehouse;
                value["BinAbsEntry"] = binAbsEntry;
                value["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(warehouse, binAbsCode);
            }
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }

    }
}
