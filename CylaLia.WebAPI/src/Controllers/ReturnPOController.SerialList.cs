/*
 * Two Return Web API actions enrich a posted business item and send it back as JSON.
 * ScannnerSerialList takes scanner input for a child line and resolves the serial number. It
 * checks that serial through the custom query manager, looks up the available stock by bin or by
 * warehouse, and fills DistNumber, StockQuantity and Quantity. DoAddNone resets an edit flag, asks
 * for bin selection when no default return bin exists, and rejects base-document lines whose open
 * quantity equals their quantity. Failures are thrown as exceptions with translated messages; no
 * non-OK status is set.
 */
#region

using System;
using static CylaLia.Base.Tools.ItemQuantityTools;
using static CylaLia.Base.CustomQuery.CustomQueryManager;
using CylaLia.Base.CustomQuery;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Model.TimeActionFilter;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// Controller to support Return
    /// </summary>
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        #region Actions for Return without default lot nr

        /// <summary>
        /// Process Serial Input after validation is done on chosen Lot Number
        /// </summary>
        /// <param name="scannerData"></param>
        /// <returns></returns>
        [HttpPut, Route("api/ReturnPO/Scanner/SerialList")]
        public HttpResponseMessage ScannnerSerialList(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var decoder = Decoder;
            var connection = Connection;
            // BusinessItems needs at least two entries: index 0 is the parent that carries the
            // transaction, and index 1 is the line being scanned.
            BusinessItem businessItem = scannerData.PlaceHolder.BusinessItems[0]; //BusinessItem
            BusinessItem childBusinessItem = scannerData.PlaceHolder.BusinessItems[1];
            TransactionWMS transactionWMS = businessItem["TransactionWMS"];
            string itemCode = childBusinessItem["ItemCode"];
            string cardCode = childBusinessItem["CardCode"];
            int binAbsEntry = childBusinessItem["BinAbsEntry"];
            string serialNumber = "";
            double stockQuantity = 0;
            // Parse must run first, because HasValue, GetValue and the later GetQuantity calls all
            // read what it parsed.
            decoder.Parse(scannerData.ScannerData.RawData);
            // If the barcode carries a lot-number identifier, that value becomes the serial;
            // otherwise the plain scanned value is used as it is.
            if (decoder.HasValue(SupportedApplicationIdentifier.LotNumber))
                serialNumber = decoder.GetValue(SupportedApplicationIdentifier.LotNumber);
            else
                serialNumber = scannerData.ScannerData.ScannerValue;
            var serial = childBusinessItem.Childs[0].Properties.Where(prp => prp.Properties.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase) && prp["BinAbs"] == binAbsEntry);
            // Validation runs before any stock lookup, so an invalid serial fails with "Incorrect
            // Serial Number" and no stock is queried.
            if (!CustomQueryManager.Manager.ValidScannerValue(serialNumber, connection, Request, TransactionWMS.Return, QueryTypeEnum.ValidSerialNumber, businessItem, childBusinessItem, null, childBusinessItem.UserFields, false))
                throw new Exception(Translator.Translate("Incorrect Serial Number"));
            // Bin-enabled lines take the serial's stock in the given bin entry; other lines take
            // it in the header's WhsCode warehouse.
            if (childBusinessItem["BinEnabled"])
                stockQuantity = ManageSerial.Manager.GetRealAvailableQtyForSerialAndBin(connection, itemCode, serialNumber,
                    binAbsEntry, true);
            else
                stockQuantity = ManageSerial.Manager.GetRealAvailableQtyForSerialAndWhs(connection, itemCode, serialNumber,
                    childBusinessItem.Header.GetValue<string>("WhsCode"), true);
            

            // Zero or negative stock throws before any field is written, so the item is left
            // unchanged.
            if (stockQuantity <= 0)
                throw new Exception(Translator.Translate("Not enough stock quantity"));

            childBusinessItem["DistNumber"] = serialNumber;
            childBusinessItem["StockQuantity"] = stockQuantity;
            // When the config flag is on, Quantity is the full stock. Otherwise a decoded quantity
            // is capped at stock: with stock 3, a decoded 5 gives 3 and a decoded 2 gives 2. With
            // no decoded quantity, Quantity is set to 0.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                childBusinessItem["Quantity"] = childBusinessItem["StockQuantity"];
            else if (decoder.GetQuantity() > 0)
            {
                childBusinessItem["Quantity"] = childBusinessItem["StockQuantity"] < decoder.GetQuantity()
                    ? 
                    childBusinessItem["StockQuantity"] : decoder.GetQuantity();
            }
            else
            {
                childBusinessItem["Quantity"] = 0;
            }


            response.Content = new ObjectContent<BusinessItem>(childBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        #endregion

        #region Actions for Return with default lot number configured

        /// <summary>
        /// Process First Input after validation is done
        /// </summary>
        /// <param name="bi"></param>
        /// <returns></returns>
        [HttpPut, Route("api/ReturnPO/DoAddNone")]
        public HttpResponseMessage DoAddNone(BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            bi["EditNoneQty"] = false;
            // Bin selection is flagged only for bin-enabled lines where the default return bin
            // lookup returns 0 for the warehouse and item.
            if (bi["BinEnabled"] && Return.Manager.GetDefaultBinAbsToReturn(connection, bi["WhsCode"],
                     bi["ItemCode"]) == 0)
                bi["ShowBinSelection"] = true;
            // This check runs after the flags above are set; for base-document lines, open
            // quantity equal to quantity counts as already picked and throws.
            if (bi["FromBaseDoc"] && bi["OpenQuantity"] == bi["Quantity"])
                throw new Exception(Translator.Translate($"This line is already picked"));
            // The same item is returned with its flags changed; nothing here is saved.
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        #endregion



    }
}
