/*
 * Turns a scanned barcode or a posted business item into an item selection for the storage-unit
 * assembly wizard. The scan endpoint decodes the raw scanner data into an item code, writes it
 * into the business item and passes that item to the managetype endpoint. That endpoint looks up
 * the item's manage type, refuses catch-weight and serial-managed items by throwing, and otherwise
 * flags the quantity for display. The item is returned as JSON with status 200.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Core.DI.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WMS.API.Tools;
using DataTable = System.Data.DataTable;
using CylaLia.WebAPI.Model.Enums;
using SL = System.Linq;
using CylaLia.Tools;
using SD = System.Data;
using SAPbobsCOM;
using CylaLia.WMS.API;
using Connection = CylaLia.Base.Connection;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        #region SCANNING
        [HttpPut]
        [Route("api/su/assembly/wizard/scanner/managetype")]
        [SupportedScanningSegments(new[] { "ItemCode" })]
        public HttpResponseMessage ScanItemManageTypeForWizard(ScannerPlaceholder scanner)
        {
            // The decoder is chosen per request from the scanner payload, the connection token and
            // whether the database is HANA.
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scanner, Connection.Token, Connection.IsHana);
            var helperScanner = new HelperScanner(decoder, Connection);
            var itemCode = helperScanner.GetItemCode(scanner.ScannerData.RawDataString, "");
            var bi = scanner.BusinessItem;
            // A null or empty code ends here with an error response, so the managetype logic never
            // runs on an unresolved scan.
            if (!string.IsNullOrEmpty(itemCode))
                bi["ItemCode"] = itemCode;
            else
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid barcode"));

            return SetItemManageTypeforWizard(bi);
        }

        [HttpPut]
        [Route("api/su/assembly/wizard/managetype", Name = "suassemblyitemmanagetype")]
        public HttpResponseMessage SetItemManageTypeforWizard(BusinessItem bi)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var itemCode = bi["ItemCode"];
            var itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);

            // ManageType is written before the checks below, so it is already set on an item whose
            // request then throws.
            bi["ManageType"] = itemManageType;
            var transaction = bi.GetTransactionWMS();
            var itemCode1 = bi.Header.GetValue<string>("ItemCode");
            var isCatchWeight = Connection.IsCatchWeightItem(itemCode1);

            var SUTransactions = SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();

            // Catch weight is refused when the transaction is one of the SU catch-weight
            // transactions or the workflow is SUWizardGRPO, matched case-insensitively.
            if (isCatchWeight & (SUTransactions.Contains(transaction) || bi.WorkflowID.Equals("SUWizardGRPO", StringComparison.InvariantCultureIgnoreCase)))
                throw new Exception(Connection.Translator().Translate($"Adding Catch Weight item to SU is forbidden - ({itemCode1})"));

            // Any manage type other than "S" passes, compared case-insensitively; "S" throws and
            // ShowQuantity stays unset.
            if (!itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                bi["ShowQuantity"] = true;
            else
                throw new Exception(Translator.Translate("Cannot select an item managed by Serials"));

            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }
        #endregion
    }
}
