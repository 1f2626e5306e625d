/*
 * Handles storage unit wizard steps that start from a base document. SelectItemFromBaseDoc narrows
 * the posted business item's first child collection to the document lines named in its
 * semicolon-separated WMSLineNum header. It rejects catch weight items and, in the SUWizardGRPO
 * workflow, serial-managed items, and applies the one-item setting to EnableAddItem. For that
 * workflow it then calls SUWizardRecalculateQDispayQty, which rewrites each remaining line's
 * display quantities and Completed flag in place from the header's SUCount. CheckSUCount
 * separately validates an SU count through the checkpoint validation manager.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using static CylaLia.WebAPI.Tools.ResponseTools;
using System.Collections.Generic;
using CylaLia.WMS.API.Tools;

using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using static CylaLia.Base.Tools.BusinessItemTools;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        [HttpPut]
        [Route("api/su/SUWizard/SelectItemFromBaseDoc")]
        public HttpResponseMessage SelectItemFromBaseDoc(Model.BusinessItem.BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            TransactionWMS transactionWMS = GetTransactionWMS(bi);
            bool isCatchWeight = false;
            
            HashSet<TransactionWMS> tr = SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();
            // Catch weight lines are checked only for transactions in the catch weight set or for
            // the SUWizardGRPO workflow.
            bool checkCatchWeight = tr.Contains(transactionWMS) || (bi.WorkflowID.Equals("SUWizardGRPO", StringComparison.InvariantCultureIgnoreCase));
            // The header name match ignores case; without a WMSLineNum header the array is empty
            // and the catch weight loop does nothing.
            String[] wmsLineNums = (bi.Header.Any(p => p.Name.Equals("WMSLineNum", StringComparison.CurrentCultureIgnoreCase))? bi.Header["WMSLineNum"].ToString().Split(';'): new String[0]);
            foreach (string item in wmsLineNums)
            {
                if (checkCatchWeight){
                    // The first catch weight item found on a requested line ends the request with
                    // an error naming its ItemCode.
                    foreach (var SAPDocLine in bi.Childs[0].Properties.Where(p => p["WMSLineNum"].ToString().Equals(item)))
                    {
                        isCatchWeight = ItemsExtensions.IsCatchWeightItem(base.Connection, SAPDocLine.GetValue<string>("ItemCode"));
                        if (isCatchWeight)
                        {
                            return GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden - (" + SAPDocLine.GetValue<string>("ItemCode") + ")"));
                        }
                    }
                }
            }
            string wmsLineNumText = bi["WMSLineNum"];
            // Outer separators and empty entries are dropped, so ";3;;5;" gives "3" and "5".
            string[] requestedLineNums = wmsLineNumText.Trim(';').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // When this setting is true, exactly one line must remain after filtering, and adding
            // further items is switched off.
            var multipleItemsAllowed = base.CustomConfiguration.ReadBoolValue("GRPOPickOnlyOneItemWhenUseSUCreatorFromBaseDocument");

            // Lines not requested are removed; with no numbers requested every line is removed, so
            // with the setting on the request fails with the one-item error.
            if (requestedLineNums.Count() > 0)
                bi.Childs[0].Properties.RemoveAll(prp => !requestedLineNums.Contains((string)prp.Properties["WMSLineNum"].ToString()));
            else if (bi.Childs.Count > 0)
                bi.Childs[0].Properties.Clear();

            // With no WMS transaction and a single requested line, that line's ItemCode is copied
            // into the header.
            if (transactionWMS == TransactionWMS.None && requestedLineNums.Count() == 1)
            {
                var startOrderLine = bi.Childs[0].Properties.FirstOrDefault(prp => requestedLineNums.Contains((string)prp.Properties["WMSLineNum"].ToString()));
                if (startOrderLine != null)
                    bi["ItemCode"] = startOrderLine["ItemCode"];
            }
            if (multipleItemsAllowed && bi.Childs[0].Properties.Count != 1)
                return GetErrorResponse(Translator.Translate("Only one item per SU is allowed"));
            // EnableAddItem is also forced to false whenever the header already holds it as false.
            if ((multipleItemsAllowed && bi.Childs[0].Properties.Count == 1) || bi.Header.Exists(k => k.Name.EqualsICIC("EnableAddItem") && !(bool)bi["EnableAddItem"]))
                bi["EnableAddItem"] = false;

            if (bi.WorkflowID.Equals("SUWizardGRPO", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var item in bi.Childs[0].Properties)
                {
                    if (item["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                        return GetErrorResponse(Translator.Translate("Cannot select an item managed by Serials"));
                }

                // The lines of bi are rewritten in place; the response this call returns is not
                // used.
                SUWizardRecalculateQDispayQty(bi);
            }

            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/su/SUWizard/RecalculateQDispayQty")]
        public HttpResponseMessage SUWizardRecalculateQDispayQty(Model.BusinessItem.BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Every line's quantities below are multiplied by this header value.
            var suCount = bi.Header.GetValue<int>("SUCount");
            foreach (var sapLine in bi.Childs[0].Properties)
            {
                double quantity = sapLine["OpenQuantity"];
                double sapQty = sapLine["Quantity"];
                // Example: Quantity 12 with SUCount 3 gives 36; with OpenQuantity 30, DisplayQty
                // reads "36/30" and Completed is "1", while OpenQuantity 40 gives "36/40" and "0".
                var calculatedQty = sapQty * suCount;
                sapLine["DisplayQtyInSU"] = string.Format(Translator.Translate("{0} with {1} SU"), calculatedQty, suCount);
                // Both numbers are rounded and formatted with the SAP quantity precision and
                // number format.
                sapLine["DisplayQty"] = string.Format("{0}/{1}", Math.Round(calculatedQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Math.Round(quantity, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                if (calculatedQty >= quantity)
                    sapLine["Completed"] = "1";
                else
                    sapLine["Completed"] = "0";
            }
            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;

        }
        [HttpPut]
        [Route("api/su/SUWizard/CheckSUCount")]
        public HttpResponseMessage CheckSUCount(int suCount)
        {
            // A passing count returns 204 with no body.
            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            if (suCount <= 0)
                return GetErrorResponse("SU Count must be greater than 0");
            Model.BusinessItem.BusinessItem _bi = new Model.BusinessItem.BusinessItem();
            _bi["SUCount"] = suCount;
            // The count is wrapped in a fresh business item so the StorageUnitQuantity checkpoint
            // can validate it with no WMS transaction.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, CylaLia.Tools.Documents.TransactionWMS.None, CheckPointTypeEnum.StorageUnitQuantity, _bi);
            return response;
        }
    }
}
