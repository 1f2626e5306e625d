/*
 * Checks a cached warehouse document before it moves to its next step, and answers the PUT with a
 * translated error, the updated document, or a no-content status. The request item is replaced by
 * its cached business object. It is then checked in order: lines exist, quantities are set, and
 * storage units are not empty. The transaction type, the base or pick entry and the workflow
 * decide which rules apply. Error responses return a translated message and never touch the cache,
 * while each success path first writes the item back through the cache service and then serializes
 * the thinned object.
 */
namespace CylaLia.WebAPI.Controllers
{
    using Base.Extensions;
    using Base.HttpTools;
    using CylaLia.Base;
    using CylaLia.Base.Extensions.Warehouse;
    using CylaLia.Connection;
    using CylaLia.WebAPI.Configuration;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WMS.API.BOCache;
    using Newtonsoft.Json;
    using OpenNETCF.IoC;
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;

    [SemaphorFilterActions]
    [TimeActionFilter]
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// When verifyitemavaiable is false the first check for lines is skipped, but later steps
        /// index item.Childs[0] regardless, so callers must still send a first child.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransfers/checkdocdetails")]
        public HttpResponseMessage CheckDocDetails([FromBody] BusinessItem item, bool verifyitemavaiable=true)
        {
            WMSConnection conn = Connection;
            HttpResponseMessage checkDetails;
            IBOCacheService service = RootWorkItem.Services.Get<IBOCacheService>();
            // All checks below run on the object GetCachedBO returns, not on the posted body.
            item = service.GetCachedBO(item);
            // Fails when there is no child collection or the first child has no lines; the first
            // child holds the document lines every later check reads.
            if (verifyitemavaiable && (item.Childs.Count == 0 || item.Childs[0].Properties.Count == 0))
            {
                checkDetails = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                checkDetails.Content = new StringContent(Translator.Translate("There is no item available"));
                return checkDetails;
            }
            // A missing TransactionWMS header falls back to None, which matches none of the
            // transaction-specific branches below.
            CylaLia.Tools.Documents.TransactionWMS transactionWMS = item.Header.Exists(k => k.Name.EqualsICIC("TransactionWMS")) ? (CylaLia.Tools.Documents.TransactionWMS)item["TransactionWMS"] : CylaLia.Tools.Documents.TransactionWMS.None;
            int BaseDocEntry = 0;
            try
            {
                if (item.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry") && k.Value != null))
                {
                    // BaseDocEntry may hold a comma-separated list and only the first id is used:
                    // "12,15" gives 12, and a non-numeric first part leaves 0.
                    string[] idsArray = Convert.ToString(item["BaseDocEntry"]).Split(',');
                    if (idsArray.Length > 0)
                    {
                        int value;
                        bool convResult = int.TryParse(idsArray.FirstOrDefault(), out value);
                        if (convResult)
                            BaseDocEntry = value;
                    }
                }
            }
            catch (Exception e)
            {
                // Parsing failures are logged with the whole serialized item and do not stop the
                // request; BaseDocEntry stays 0.
                string itemstring = JsonConvert.SerializeObject(item);
                _detailedLog.Error(e.Message + "=====================================================");
                _detailedLog.Error(itemstring);
                _detailedLog.Error("=====================================================");
            }
            // A pick list entry, when present and not -1, replaces the base entry, so a picked
            // document counts as based on a document.
            int PickAbsEntry = item.Header.Exists(k => k.Name.EqualsICIC("PickAbsEntry")) ? item.Header["PickAbsEntry"] : -1;
            if (PickAbsEntry != -1)
                BaseDocEntry = PickAbsEntry;
            bool doesnotexistsQty = false;
            // Free transfers (no base or pick entry) need a quantity on every line, so lines with
            // 5 and 0 fail here; other documents fail only when all lines are zero, so the same
            // lines pass. A line's quantity is Quantity plus QtyInSU when that property exists.
            if (BaseDocEntry <= 0 && (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.Transfer || transactionWMS == CylaLia.Tools.Documents.TransactionWMS.InventoryTransferExtern))
                doesnotexistsQty = item.Childs[0].Properties.Any(k => (k.GetValue<double>("Quantity") + (k.Properties.Exists(z => z.Name.EqualsICIC("QtyInSU")) ? k.GetValue<double>("QtyInSU") : 0)) == 0);
            else
                doesnotexistsQty = item.Childs[0].Properties.All(k => (k.GetValue<double>("Quantity") + (k.Properties.Exists(z => z.Name.EqualsICIC("QtyInSU")) ? k.GetValue<double>("QtyInSU") : 0)) == 0);

            // A quantity failure is cleared when there is at least one storage unit and every
            // storage unit's first line carries sublines, so content packed in storage units
            // stands in for line quantities.
            if (doesnotexistsQty)
                doesnotexistsQty = item.LicensePlates.Count == 0 || !item.LicensePlates.All(k => k.Childs[0].Properties.Count > 0 && k.Childs[0].Properties[0].SubLines.Count > 0);

            // Flags a new storage unit (InDB false) that has no lines.
            bool exstingLP = item.LicensePlates.Count > 0 && item.LicensePlates.Any(k => k.Childs[0].Properties.Count == 0 && !(bool)k.Header["InDB"]);
            string workflow = item.Header.Exists(k => k.Name.EqualsICIC("Workflowid")) ? item.Header.GetValue<string>("Workflowid") : string.Empty;
            // For purchase-order receipts and SU-to-item transfers the flag comes from
            // DocumentsTools.IsEmptySu instead, replacing the rule above.
            if ((transactionWMS == CylaLia.Tools.Documents.TransactionWMS.Receipt && workflow.EqualsICIC("GOODSRECEIPTPO")) || transactionWMS == CylaLia.Tools.Documents.TransactionWMS.TransferFromSUToItem)
                exstingLP = item.LicensePlates.Count > 0 && DocumentsTools.IsEmptySu(item);

            // For production receipts, zero quantities are accepted when the U_AutoIssue setting
            // in @CT_PF_CONFIG reads Y.
            if (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.ReceiptFromProduction)
                if (doesnotexistsQty && conn.ExecuteScalar<string>("SELECT \"U_AutoIssue\" FROM \"@CT_PF_CONFIG\"") == "Y")
                    doesnotexistsQty = false;

            // Empty storage unit errors are reported before the quantity error.
            if (exstingLP)
            {

                checkDetails = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                checkDetails.Content = new StringContent(Translator.Translate("There is one or more empty SU"));
                return checkDetails;
            }
            // For transfers, each storage unit already in the database must give a nonzero
            // LicencePlateCountSelected; the first one that gives 0 ends the request.
            if (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.Transfer && item.LicensePlates.Count > 0 && item.LicensePlates.Any(k => k.Header["InDB"]))
            {
                foreach (LicensePlate lic in item.LicensePlates.Where(k => k.Header["InDB"]))
                {
                    var licQty = DocumentsTools.LicencePlateCountSelected(lic);
                    if (licQty == 0)
                    {
                        checkDetails = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        checkDetails.Content = new StringContent(Translator.Translate("There is one or more empty SU"));
                        return checkDetails;
                    }
                }
            }
            // Same rule for SU-to-item transfers, counted with LicencePlateCountQuantity.
            if (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.TransferFromSUToItem && item.LicensePlates.Count > 0 && item.LicensePlates.Any(k => k.Header["InDB"]))
            {
                foreach (LicensePlate lic in item.LicensePlates.Where(k => k.Header["InDB"]))
                {
                    var licQty = DocumentsTools.LicencePlateCountQuantity(lic);
                    if (licQty == 0)
                    {
                        checkDetails = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        checkDetails.Content = new StringContent(Translator.Translate("There is one or more empty SU"));
                        return checkDetails;
                    }
                }
            }
            if (doesnotexistsQty)
            {
                // With a true ShowDismiss header the zero-quantity case succeeds: destination, bin
                // and put-away screens are turned off and the item is saved and returned with 200.
                // This header name match is case-sensitive, unlike the lookups above.
                if (item.Header.Exists(pr => pr.Name.Equals("ShowDismiss")) && item["ShowDismiss"])
                {
                    item["ShowDestinationWarehouses"] = false;
                    item["ShowToBinSelection"] = false;
                    item["ShowPutAway"] = false;
                    service.UpdateBO(item);
                    item = service.ThinnerBO(item);
                    checkDetails = new HttpResponseMessage(HttpStatusCode.OK);
                    checkDetails.Content = new StringContent(JsonConvert.SerializeObject(item));
                    return checkDetails;
                }
                checkDetails = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                checkDetails.Content = new StringContent(Translator.Translate("Quanity must be greater than zero"));
                return checkDetails;
            }
            // A purchase-order receipt rejects a storage unit not yet in the database that has no
            // lines, reading each unit's InDb header.
            if (item.WorkflowID.Equals("GOODSRECEIPTPO",StringComparison.InvariantCultureIgnoreCase))
            {                
                var emptyLP = item.LicensePlates.Where(k => !(bool)k.Header["InDb"]).Where(z => z.Childs[0].Properties.Count == 0).FirstOrDefault();
                if (emptyLP!=null)
                {
                    checkDetails = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    checkDetails.Content = new StringContent(Translator.Translate("There is one or more empty SU"));
                    return checkDetails;
                }
            }
            else if (item.WorkflowID.Equals("InventoryTransfer", StringComparison.InvariantCultureIgnoreCase))
            {

                // This configuration switch hides both destination warehouse and bin selection
                // without looking at the lines.
                if (CustomConfiguration.ReadBoolValue("StockTransferSkipDestinationWhsAndBinSelection"))
                {
                    item["ShowDestinationWarehouses"] = false;
                    item["ShowToBinSelection"] = false;
                }
                else
                {
                    bool ShowDestinationWarehouses = false, ShowToBinSelection = false;
                    // Each line with a quantity, and each STU line regardless of quantity, is
                    // examined: a missing ToWhsCode asks for warehouse selection, and a
                    // bin-enabled ToWhsCode without ToBinCode asks for bin selection.
                    foreach (SubBusinessItemContainer sub in item.Childs[0].Properties)
                    {

                        string ToWhsCode = sub.GetValue("ToWhsCode", "");
                        string ItemType = sub.GetValue("ItemType", "");
                        if ((!ItemType.EqualsICIC("STU")) && (sub.GetValue<double>("Quantity", 0) == 0))
                            continue;

                        if (string.IsNullOrEmpty(ToWhsCode))
                        {
                            ShowDestinationWarehouses = true;
                            continue;
                        }
                        if (conn.BinEnabled(ToWhsCode))
                        {
                            string ToBinCode = sub.GetValue("ToBinCode", "");

                            if (string.IsNullOrEmpty(ToBinCode))
                                ShowToBinSelection = true;

                        }
                    }
                    item["ShowDestinationWarehouses"] = ShowDestinationWarehouses;
                    item["ShowToBinSelection"] = ShowToBinSelection;
                    if ((!ShowToBinSelection) && (!ShowDestinationWarehouses))
                    {
                        // When nothing needs selecting, the target comes from the header
                        // ToWhsCode, or else from the first line that has one; with an empty
                        // header and lines holding empty and W1, the target is W1.
                        string ToWhsCode = !string.IsNullOrEmpty(item.GetValue<string>("ToWhsCode", null)) ? item["ToWhsCode"] : item.Childs[0].Properties.Where(pr => !string.IsNullOrEmpty(pr.GetValue<string>("ToWhsCode"))).Select(pr => pr.GetValue<string>("ToWhsCode")).FirstOrDefault();
                        int ToBinAbs = item.GetValue<int>("ToBinAbs", 0);
                        if (!string.IsNullOrEmpty(ToWhsCode) && conn.BinEnabled(ToWhsCode))
                        {

                            // For a bin-enabled target, ToWhsDisplay gets the code of the header
                            // ToBinAbs when it is nonzero, otherwise the first line's ToBinCode or
                            // empty text.
                            if (ToBinAbs != 0)
                                item["ToWhsDisplay"] = conn.BinCode(ToBinAbs);
                            else
                            {
                                var lineWithToBin = item.Childs[0].Properties.Where(pr => !string.IsNullOrEmpty(pr.GetValue<string>("ToBinCode"))).FirstOrDefault();
                                item["ToWhsDisplay"] = lineWithToBin != null ? lineWithToBin.GetValue<string>("ToBinCode") : string.Empty;
                            }
                        }
                    }
                }
                // Put-away is shown on every InventoryTransfer success, whichever branch set the
                // selection flags.
                item["ShowPutAway"] = true;
                // The cache is updated with the item before ThinnerBO produces the object that is
                // serialized into the 200 response.
                service.UpdateBO(item);
                item = service.ThinnerBO(item);
                checkDetails = new HttpResponseMessage(HttpStatusCode.OK);
                checkDetails.Content = new StringContent(JsonConvert.SerializeObject(item));
                return checkDetails;
            }
            // Other workflows that passed every check are saved the same way and answered with 204
            // NoContent carrying the serialized item.
            service.UpdateBO(item);
            item = service.ThinnerBO(item);
            checkDetails = new HttpResponseMessage(HttpStatusCode.NoContent);
            checkDetails.Content = new StringContent(JsonConvert.SerializeObject(item));
            return checkDetails;
        }
    }
}
