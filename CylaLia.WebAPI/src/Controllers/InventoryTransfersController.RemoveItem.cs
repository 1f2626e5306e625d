/*
 * Removes one line from an inventory transfer document held in the business-object cache, in
 * answer to a PUT. The request carries the document first and the line to remove second. The line
 * is matched by WMSLineNum, or else by ItemCode and UoM. It is refused when linked to storage
 * units, and the caller must confirm. A line from a base document is zeroed and kept, while any
 * other line is deleted. The document is then written back to the cache and returned thinned.
 */
using CylaLia.Base.Managers;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.BOCache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut]
        [Route("api/inventoryTransfers/RemoveItem")]
        public HttpResponseMessage RemoveItem([FromBody] BusinessItemPlaceholder items, bool ignoreQuestion = false)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            // The posted document is swapped for the copy from GetCachedBO, and that copy is the
            // one passed to UpdateBO at the end.
            BusinessItem to = items.BusinessItems[0];
            var bocache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            to = bocache.GetCachedBO(to);

            BusinessItem from = items.BusinessItems[1];
            string itemCode = from["ItemCode"];
            string uom = from["UoM"];
            int wmsLineNum = from.Header.GetValue<int>("WMSLineNum");

            SubBusinessItemContainer itemToRemove = null;
            // A WMSLineNum of -1 or less skips the lookup by number. For example, WMSLineNum 3
            // with no matching line falls through to the first line with the same ItemCode and
            // UoM.
            if (wmsLineNum > -1)
                itemToRemove = to.Childs[0].Properties.FirstOrDefault(k => k.GetValue<int>("WMSLineNum") == wmsLineNum);

            if (itemToRemove == null)
                itemToRemove = to.Childs[0].Properties.FirstOrDefault(k => k["ItemCode"] == itemCode && k["UoM"] == uom);

            if (itemToRemove == null)
            {
                Log.Error(string.Format("api/inventoryTransfers/RemoveItem - item not found {0}", wmsLineNum));
                return ResponseTools.GetErrorResponse("Item not found");
            }

            // The check runs only when the request line has child entries. It gathers FromSUCode
            // values from sub-lines that have that property, plus codes of plates flagged InDB
            // that the item is on. Any code found blocks removal, and the codes are listed with
            // commas.
            if (from.Childs[0].Properties.Count != 0)
            {
                var linkedSUs = itemToRemove.SubLines
                                    .Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("FromSUCode")))
                                    .ToList()
                                    .Select(subLine => subLine.GetValue<string>("FromSUCode"))
                                    .Union(DocumentsTools.GetLicensePlatesCodesByItemCode(to.LicensePlates.Where(lpl => lpl["InDB"]).ToList(), itemCode));
                var linkedSUsList = linkedSUs.Distinct().ToList();

                if (linkedSUsList.Count > 0)
                {
                    string msgError = string.Format(Translator.Translate("Cannot remove item '{0}' due linking with Storage Units {1}")
                        , itemCode,
                        String.Join(",", linkedSUsList));
                    return ResponseTools.GetErrorResponse(msgError);
                }
            }

            // The value is dynamic and is only compared with -1 further down; a larger value marks
            // a line that came from a base document.
            dynamic baseDocEntry = itemToRemove["BaseDocEntry"];

            #region ignoreQuestion

            // Without ignoreQuestion, a confirmation comes back and the document is left
            // unchanged. The client must call again with ignoreQuestion true to act. Lines blocked
            // by storage units never reach this question.
            if (!ignoreQuestion)
            {
                string msg = string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), itemCode);
                string no = Translator.Translate("No");
                string yes = Translator.Translate("Yes");
                return ResponseTools.GetConfirmationResponse(msg, yes, no);
            }

            #endregion ignoreQuestion

            // Base-document lines stay in the document with zero quantity, and a line already at
            // zero is rejected.
            if (baseDocEntry > -1)
            {
                if (itemToRemove.Properties["Quantity"] == 0)
                    return ResponseTools.GetErrorResponse("Line from base document");
                SubBusinessItemContainer oldItemToRemove = itemToRemove;
                // When the header names an SU code that IsNewSU reports as new, the zeroing
                // targets the line chosen or added for that SU, and oldItemToRemove keeps the
                // matched line.
                if (from.Header.Exists(k => k.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(from.Header["SUCode"]) && DocumentsTools.IsNewSU(to.LicensePlates, from.Header["SUCode"]))
                    itemToRemove = SelectOrAddEmptyItemFromSU(to, null, itemToRemove,
                        SUCodeFromItem: from.Header["SUCode"]);

                itemToRemove.BinAllocations.Clear();
                itemToRemove.BatchNumbers.Clear();
                itemToRemove.SubLines.Clear();
                itemToRemove.Properties["Quantity"] = 0;
                itemToRemove.Properties["QuantityBaseUnits"] = 0;

                // PickNumber and LineCount are reset only on lines that have them.
                if (itemToRemove.Properties.Exists(k => k.Name.EqualsICIC("PickNumber")))
                    itemToRemove.Properties["PickNumber"] = 0;
                if (itemToRemove.Properties.Exists(k => k.Name.EqualsICIC("LineCount")))
                    itemToRemove.Properties["LineCount"] = 0;
                SUTools sUTools = new SUTools();
                // Quantity is recalculated for the zeroed line with setProperty true. If a
                // different SU line was picked, the original line is recalculated too, with
                // setProperty false.
                HelperQty HelperQty = new HelperQty(to, (itemToRemove.Properties), Connection, itemCode, wmsLineNum, sUTools.GetLicensePlateFromShortValue(Connection, to.LicensePlates, true), -1, false, uom, onVirtual: false, setProperty: true, isReference: true);
                HelperQty.SetQuantityProperty();
                if (!oldItemToRemove.Equals(itemToRemove))
                {
                    HelperQty = new HelperQty(to, (oldItemToRemove.Properties), Connection, itemCode, wmsLineNum, sUTools.GetLicensePlateFromShortValue(Connection, to.LicensePlates, true), -1, false, uom, onVirtual: false, setProperty: false, isReference: true);
                    HelperQty.SetQuantityProperty();
                }

                // Title info and the line's extra fields are refreshed after the quantity change.
                DocumentsTools.SetTitleInfo(to);
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.wmsTransferRequest, to, itemToRemove, Connection);
            }
            else
            {
                // A line without a base document loses its allocations and sub-lines before it is
                // taken out of the first child collection.
                RemoveBinAllocations(to, itemToRemove);
                RemoveSubLines(to, itemToRemove);

                to.Childs[0].Properties.Remove(itemToRemove);
            }
            // The full document is cached before ThinnerBO, so only the response carries the
            // thinned copy.
            bocache.UpdateBO(to);
            to = bocache.ThinnerBO(to);
            response.Content = new ObjectContent<BusinessItem>(to, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// Drops the bin allocations of a line that leaves the document.
        private static void RemoveBinAllocations(BusinessItem document, SubBusinessItemContainer line) => line.BinAllocations.Clear();

        /// Drops the sub-lines (batches, serials, SU parts) of a line that leaves the document.
        private static void RemoveSubLines(BusinessItem document, SubBusinessItemContainer line) => line.SubLines.Clear();
    }
}
