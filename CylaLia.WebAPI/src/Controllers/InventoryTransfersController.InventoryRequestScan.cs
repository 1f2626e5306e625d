/*
 * Handles a scan on the inventory transfer request screen. It picks a barcoder for the scanner
 * data, parses the raw characters and first tries to resolve the scanned document number to a
 * transfer request, returning that request's details. Failing that, a work order number or a bin
 * location becomes the business item's FilterText, which is sent back as JSON. The private helper
 * copies pick numbering from a child container onto a line.
 */
using CylaLia.Base.CustomQuery;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        #region["Private Members"]

        private static void IncreasePickNumberValue(SubBusinessItemContainer line, SubBusinessItemContainer itmFromChilds, double fromQty, double diff)
        {
            // Nothing changes when both containers are the same object by Equals, so a line never
            // copies its own numbering.
            if (itmFromChilds.Equals(line) == false)
            {
                // The child's PickNumber is recomputed first, and then PickNumber and LineCount
                // are mirrored onto the line so both agree.
                BusinessItemTools.SetPickNumer(itmFromChilds, fromQty, diff);
                line["PickNumber"] = itmFromChilds["PickNumber"];
                line["LineCount"] = itmFromChilds["LineCount"];
            }
        }
        #endregion

        [HttpPut]
        [Route("api/inventorytransfers/request/scan")]
        [SupportedScanningSegments("Docnumber", "WhsCode", "BinAbs")]
        public HttpResponseMessage InventoryRequestScan([FromBody]ScannerPlaceholder scannerData, string scannerValue = "")
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            var whsConnection = Request.GetWMSConnection();
            var businessItem = scannerData.BusinessItem;
            // When both semaphore options are on, every scan is refused with a 500 before any
            // parsing takes place.
            if (CustomConfiguration.ReadBoolValue("ManagerSemaphorhowOnlyFirstFreeInventoryTransferRequest") &&
                 CustomConfiguration.ReadBoolValue("ManagerSemaphorEnable"))
            {
                result.StatusCode = HttpStatusCode.InternalServerError;
                result.Content = new StringContent(Translator.Translate("When using option 'Show only first Inventory Request' scanner is disabled"));
                return result;
            }
            var scanner = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var parsed = scanner.Parse(new string(scannerData.ScannerData.RawData));
            var docEntryStr = scanner.GetDocNumber();
            int docEntry = 0;
            // With this option on, the scanned value is read as a DocNum and looked up among
            // requests whose status is not 'C'. For example, "1045" becomes the DocEntry of open
            // request 1045. Otherwise the value is taken directly as the DocEntry.
            if (CustomConfiguration.ReadBoolValue("StockTransferScanDocNumBaseDocument"))
            {
                int docNum;
                if (int.TryParse(docEntryStr, out docNum))
                {
                    var query = $"SELECT \"DocEntry\" FROM \"OWTQ\" WHERE \"DocStatus\" <> 'C' AND \"DocNum\" = {docNum}";
                    docEntry = whsConnection.ExecuteScalar<int>(query);
                }
            }
            else
            {
                // A value that does not parse leaves docEntry at 0.
                int.TryParse(docEntryStr, out docEntry);
            }
            // A docEntry of 0 means no request was found. The custom query manager must also
            // accept the value before the document branch is taken.
            if (docEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(docEntry.ToString(), whsConnection, Request, CylaLia.Tools.Documents.TransactionWMS.InventoryRequest, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.DocNum, businessItem, null, null, businessItem.UserFields))
            {
                businessItem["DocEntry"] = docEntry;
                // The request's details are returned at once, and the work order and location
                // checks are skipped.
                return GetDetailsDocFromRequest(businessItem, docEntry);
            }
            // A work order number takes precedence over a location when both are present.
            if (scanner.HasValue(SupportedApplicationIdentifier.NumberOfWorkOrder))
            {
                string docNumber = "";
                docNumber = scanner.GetValue(SupportedApplicationIdentifier.NumberOfWorkOrder);

                businessItem["FilterText"] = docNumber;
                result.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                result.StatusCode = HttpStatusCode.OK;
            }
            else
                if (scanner.HasValue(SupportedApplicationIdentifier.Location))
            {
                string whsCode = businessItem["WhsCode"];
                // The location is resolved to a bin code within the warehouse already held in the
                // business item.
                string code = whsConnection.BinCode(scanner.GetValue(SupportedApplicationIdentifier.Location), whsCode);
                // An empty bin code gets the same error text as an unknown request number.
                if (string.IsNullOrEmpty(code))
                    return ResponseTools.GetErrorResponse($"Invalid Transfer request number");
                businessItem["FilterText"] = code;
                result.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                result.StatusCode = HttpStatusCode.OK;
            }
            else
            {
                // Reached when the scan matched neither a request nor a supported identifier.
                result.StatusCode = HttpStatusCode.InternalServerError;
                result.Content = new StringContent(Translator.Translate("Invalid Transfer request number"));
            }
            return result;
        }
    }
}
