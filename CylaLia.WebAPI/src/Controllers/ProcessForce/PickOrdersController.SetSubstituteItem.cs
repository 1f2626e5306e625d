/*
 * Swaps a pick list line over to a substitute item and returns the updated pick list as JSON. The
 * request body carries the pick list first and the receipt line second. The line to change is the
 * one whose WMSLineNum matches the receipt line's. If nothing has been picked or issued on it yet,
 * that line is rewritten in place. Otherwise a cleared copy carrying the substitute is appended,
 * leaving the original line and its picks as they are. Either way, stock status, first location,
 * extra fields and quantity helpers are rerun on the affected line.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents;
using CylaLia.ProcessForce.API.Tools.ItemUtils;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        [HttpPut]
        [Route("api/pickorders/SetSubstituteItem")]
        public HttpResponseMessage SetSubstituteItem(BusinessItemPlaceholder objects, string substituteItem, string substituteRevision, double ratio, double reqQty)
        {
            // The method relies on position in BusinessItems: index 0 must be the pick list and
            // index 1 the receipt line.
            var pickList = objects.BusinessItems[0];
            var receiptLine = objects.BusinessItems[1];
            var transactionType = pickList.GetTransactionWMS();
            //sprAwdzam czy nie ma juz takiego substitute w pickliscie
            var existingPLSubstitute = pickList.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == receiptLine["WMSLineNum"]);

            // An empty or null revision falls back to the substitute item's default revision code.
            var defaultRevision = string.IsNullOrEmpty(substituteRevision) ? ItemDetails.GetDefaultRevision(Connection.Token, substituteItem).Code : substituteRevision;

            // With no picked or issued quantity, nothing depends on the current item, so the line
            // itself can take the substitute.
            if (existingPLSubstitute.Properties["PickedQty"] == 0 && existingPLSubstitute.Properties["IssueQty"] == 0)
            {
                var alternativeItem = this.Connection.GetItemDetails(substituteItem);

                existingPLSubstitute.Properties["ItemCode"] = substituteItem;
                existingPLSubstitute.Properties["ItemName"] = alternativeItem.Header["ItemName"];
                existingPLSubstitute.Properties["Revision"] = defaultRevision;
                existingPLSubstitute.Properties["UoM"] = alternativeItem.Header["UoM"];
                existingPLSubstitute.Properties["Substitutes"] = true;
                // -1 marks that this substitute replaced its own line rather than branching from
                // another one.
                existingPLSubstitute.Properties["SubstituteSourceWMSLineNum"] = -1;
                // In this branch the ratio is not applied, so the open quantity is exactly reqQty.
                existingPLSubstitute.Properties["OpenQuantity"] = reqQty;

                // This runs after the item code and open quantity are set, because both are read
                // back from the line to work out stock status.
                BusinessItemTools.SetStockStatusProperty(existingPLSubstitute, Connection, TransactionWMS.PickList, existingPLSubstitute.Properties["ItemCode"], existingPLSubstitute.Properties["WhsCode"], existingPLSubstitute.Properties["OpenQuantity"], includeAlsoSUQty: true);
                BusinessItemTools.AddFirstLocationProperty(transactionType, existingPLSubstitute, Connection, existingPLSubstitute.Properties["ItemCode"], existingPLSubstitute.Properties["WhsCode"], Connection.BinEnabled(existingPLSubstitute.Properties.GetValue<string>("WhsCode")));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickList, receiptLine, existingPLSubstitute, Connection);
                int WMSLineNum = (int)existingPLSubstitute.Properties["WMSLineNum"];
                // HelperQty receives the receipt line together with the updated properties and
                // line number and sets the quantity properties from them.
                HelperQty helperquanity = new HelperQty(receiptLine, existingPLSubstitute.Properties, Connection, substituteItem, WMSLineNum);
                helperquanity.SetQuantityProperty();
            }
            else
            {
                // The clone keeps warehouse and other properties, but its sublines, bin
                // allocations and batches are emptied so that the original's picks do not carry
                // over.
                var duplicatePLSubstitute = existingPLSubstitute.Clone() as SubBusinessItemContainer;
                var substituteItemData = this.Connection.GetItemDetails(substituteItem);
                duplicatePLSubstitute.SubLines.Clear();
                duplicatePLSubstitute.BinAllocations.Clear();
                duplicatePLSubstitute.BatchNumbers.Clear();

                duplicatePLSubstitute.Properties["ItemCode"] = substituteItem;
                duplicatePLSubstitute.Properties["ItemName"] = substituteItemData.Header["ItemName"];
                duplicatePLSubstitute.Properties["Revision"] = defaultRevision;
                duplicatePLSubstitute.Properties["UoM"] = substituteItemData.Header["UoM"];
                duplicatePLSubstitute.Properties["Substitutes"] = true;
                // The copy points back to the line it branches from.
                duplicatePLSubstitute.Properties["SubstituteSourceWMSLineNum"] = existingPLSubstitute.Properties["WMSLineNum"];
                // The new number is the count of lines before the append. For example, with three
                // lines the copy gets 3.
                duplicatePLSubstitute.Properties["WMSLineNum"] = pickList.Childs[0].Properties.Count;
                // Quantity is still the original's value here, because it is zeroed only further
                // down. For example, reqQty 10, Quantity 4 and ratio 2 give (10 - 4) * 2 = 12.
                duplicatePLSubstitute.Properties["OpenQuantity"] = (reqQty - duplicatePLSubstitute.Properties["Quantity"]) * ratio;
                duplicatePLSubstitute.Properties["PickedQty"] = 0.0;
                duplicatePLSubstitute.Properties["IssueQty"] = 0.0;
                duplicatePLSubstitute.Properties["Quantity"] = 0.0;
                // The display labels are reset to show zero picked and zero issued.
                duplicatePLSubstitute.Properties["Picked"] = $"{base.Translator.Translate("Picked:")} {0}";
                duplicatePLSubstitute.Properties["Issued"] = $"{base.Translator.Translate("Issued:")} {0}";

                BusinessItemTools.SetStockStatusProperty(duplicatePLSubstitute, Connection, TransactionWMS.PickList, duplicatePLSubstitute.Properties["ItemCode"], duplicatePLSubstitute.Properties["WhsCode"], duplicatePLSubstitute.Properties["OpenQuantity"], includeAlsoSUQty: true);
                BusinessItemTools.AddFirstLocationProperty(transactionType, duplicatePLSubstitute, Connection, duplicatePLSubstitute.Properties["ItemCode"], duplicatePLSubstitute.Properties["WhsCode"], Connection.BinEnabled(duplicatePLSubstitute.Properties.GetValue<string>("WhsCode")));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickList, receiptLine, duplicatePLSubstitute, Connection);
                HelperQty helperquanity = new HelperQty(receiptLine, duplicatePLSubstitute.Properties, Connection, duplicatePLSubstitute.Properties["ItemCode"], (int)duplicatePLSubstitute.Properties["WMSLineNum"]);
                helperquanity.SetQuantityProperty();
                // The copy is appended only after all of its properties are computed.
                pickList.Childs[0].Properties.Add(duplicatePLSubstitute);
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The whole pick list is returned, including the changed or added line, so the client
            // can replace its copy.
            response.Content = new ObjectContent<BusinessItem>(pickList, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
