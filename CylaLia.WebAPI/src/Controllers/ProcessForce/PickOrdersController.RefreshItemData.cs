/*
 * Serves PUT endpoints for a pick-order line: swapping in a substitute item from a scanned
 * barcode, resetting a line's picked quantities and child data, and reopening bin selection when
 * the user steps back. Each request carries a placeholder whose first business item is the
 * document header and whose second is the line being edited. The line item is changed in place and
 * returned as JSON, or an error response is built.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Xml.Serialization;

using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;

using NLog;

using static CylaLia.Base.Extensions.StringExtensions;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController
    {
        /// <summary>
        /// Built once and shared across requests, since constructing an XmlSerializer for a type is
        /// costly.
        /// </summary>
        private static readonly XmlSerializer serWorkflow = new XmlSerializer(typeof(Workflow));
        private static readonly XmlSerializer serBusinessobject = new XmlSerializer(typeof(BusinessObject));

        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        [HttpPut]
        [Route("api/PickOrder/Scanner/SubstituteItem")]
        public HttpResponseMessage ScannerSubstituteItem(ScannerPlaceholder scannerData)
        {
            // Index 0 is the header holding the WMS transaction, index 1 the edited line; fewer
            // than two items throws.
            var bi = scannerData.PlaceHolder.BusinessItems[0];
            var bis = scannerData.PlaceHolder.BusinessItems[1];

            var transactionWMS = (TransactionWMS)bi["TransactionWMS"];

            var seriviceLayer = this.Request.GetWMSConnection();

            var barcodeDecoder = Decoder;

            HelperScanner hs = new HelperScanner(barcodeDecoder, seriviceLayer);
            // The decoder turns the raw scanned string into an item code before the custom query
            // checks it.
            var itemCode = hs.GetItemCode(scannerData.ScannerData.RawDataString);
            if (CustomQueryManager.Manager.ValidScannerValue(itemCode, seriviceLayer, Request, transactionWMS, QueryTypeEnum.ScanningItem, bis))
            {
                var query = CustomQueryManager.Manager.GetQuery(seriviceLayer, Request, transactionWMS, QueryTypeEnum.ScanningItem, bi, bis);
                var res = seriviceLayer.ExecuteList(query, out int cnt);

                // The query may return several rows, so the one whose U_SItemCode matches the
                // scanned code, ignoring case, is chosen.
                var itemDetails = res.FirstOrDefault(prp =>
                   prp.Header["U_SItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

                // Uses the Revision column when the result has one, otherwise SubstituteRevision.
                return SetSubstituteItem(scannerData.PlaceHolder, itemCode, itemDetails.Header.Exists(k => k.Name.EqualsICIC("Revision")) ? itemDetails.Header["Revision"] : itemDetails.Header["SubstituteRevision"], itemDetails.Header["Ratio"], itemDetails.Header["RequiredQuantity"]);
            }
            else
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Subtitute Item is not found"));
            }
        }

        [HttpPut]
        [Route("api/pickorders/Scanner/RefreshItemData")]
        public HttpResponseMessage ScannnerRefreshItemData(ScannerPlaceholder scannerData)
        {
            // Only the placeholder is passed on; the raw scanned data plays no part in the
            // refresh.
            return RefreshItemData(scannerData.PlaceHolder);
        }
        #region Internal Methods

        [HttpPut]
        [Route("api/pickorders/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            var res = new HttpResponseMessage(HttpStatusCode.OK);

            var serviceLayer = Connection;

            var bi = bItems.BusinessItems[0];
            var bis = bItems.BusinessItems[1];

            int wmsLineNum = bis["WMSLineNum"];

            // The header's first child collection holds the document rows; the one with the same
            // WMSLineNum supplies the display quantity and child data.
            var row = bi.Childs[0].Properties.Cast<SubBusinessItemContainer>().FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

            // Takes the current picked Quantity back out of stock and open quantity, e.g. open 5
            // and quantity 7 gives -2, which is then clamped to 0.
            bis["StockQuantity"] -= bis["Quantity"];
            bis["OpenQuantity"] -= bis["Quantity"];

            if (bis["OpenQuantity"] < 0)
                bis["OpenQuantity"] = 0.0;

            bis["Quantity"] = 0;
            bis["DisplayQty"] = row["DisplayQty"];
            bis["QuantityCatchWeight"] = 1.0;

            // Existing children are dropped so the line ends with exactly one child rebuilt from
            // the matched row.
            bis.Childs.Clear();

            bis.Childs.Add(GetChildsLine(serviceLayer, row));

            res.Content = new ObjectContent<BusinessItem>(bis, new JsonMediaTypeFormatter());
            return res;
        }
        #endregion

        #region Next Bin Location

        [HttpPut]
        [Route("api/pickorders/BatchNextLocBackPressed")]
        public HttpResponseMessage BatchNextLocBackPressed(BusinessItem bi)
        {
            var whsCode = (string)bi["WhsCode"];
            // Only for bin-enabled warehouses: AbsEntry -1 and an empty code clear the chosen bin
            // so the client shows bin selection again; other items return unchanged.
            if (Connection.BinEnabled(whsCode))
            {
                bi["ShowBinSelection"] = true;
                bi["BinAbsEntry"] = -1;
                bi["BinCode"] = string.Empty;
            }

            var res = new HttpResponseMessage(HttpStatusCode.OK);
            res.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return res;
        }

        #endregion

    }

}
