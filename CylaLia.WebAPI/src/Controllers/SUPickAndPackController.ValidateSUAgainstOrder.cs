/*
 * Two Web API actions for a pick-and-pack flow that works on SU objects. ValidateSUAgainstOrder
 * reads a scanned SU's content lines and, when configured, checks them against the order header.
 * It then compares summed quantities with on-hand stock in the SU's bin or warehouse, returning
 * 204 when nothing is short and an error response listing per-item shortfalls otherwise.
 * SuInfoAddItem loads an SU from the session by suUid and merges the incoming item into that SU's
 * line for the item code, adding one sub-line per distribution number. It then runs two checkpoint
 * validations and returns the SU as JSON.
 */
using CylaLia.Core.DI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using Newtonsoft.Json;
using System.Dynamic;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : CylaLia.Base.BaseController
    {
        [HttpGet]
        [HttpPut]
        [Route("api/supickandpack/validatesu")]
        public IHttpActionResult ValidateSUAgainstOrder(BusinessItemPlaceholder bItems, string partial = "")
        {
            // The placeholder is indexed by BusinessItemType. Everything below reads only
            // Childs[0] of header and content, so each needs at least one child.
            var header = bItems.BusinessItems[(int)BusinessItemType.Header];
            var content = bItems.BusinessItems[(int)BusinessItemType.ContentOrComponent];

            // In partial mode only lines with SelectedQty above zero take part, and a request
            // where none qualify fails here, before any stock lookup.
            if (!string.IsNullOrEmpty(partial) && !content.Childs[0].Properties.Any(pr => pr["SelectedQty"] > 0))
            {
                return ResponseMessage(ResponseTools.GetErrorResponse("There must be at least one item with quantity greater than 0."));
            }

            // With this setting on, each scanned item code must occur among header lines whose UoM
            // is not "STU". A mismatch throws instead of returning an error response.
            var _PickItemsOnlyFromBaseDocument = CustomConfiguration.ReadBoolValue("SUPickAndPackPickItemOnlyFromBaseDocument");
            if (_PickItemsOnlyFromBaseDocument)
            {
                List<string> listItemCodeScanned = content.Childs[0].Properties.Select(pr => pr.GetValue<string>("ItemCode")).ToList();
                List<string> listItemCodeOnDocument = header.Childs[0].Properties
                                                              .Where(it => it.GetValue<string>("UoM") != "STU")
                                                              .Select(pr => pr.GetValue<string>("ItemCode")).ToList();

                // Partial mode narrows the scanned codes to lines actually selected, so unselected
                // foreign items do not block the check.
                if (!string.IsNullOrEmpty(partial))
                    listItemCodeScanned = content.Childs[0].Properties
                                                              .Where(it => it.GetValue<double>("SelectedQty") > 0)
                                                              .Select(pr => pr.GetValue<string>("ItemCode")).ToList();

                // Contains on a list makes duplicate codes on either side harmless.
                bool existsItemOutsideBaseDocument = listItemCodeScanned.Any(it => !listItemCodeOnDocument.Contains(it));
                if (existsItemOutsideBaseDocument)
                    throw new Exception(Translator.Translate("Cannot add SU which has Items outside the Base Document"));
            }

            // A non-empty BinCode switches all lookups to bin level by BinAbs; otherwise WhsCode
            // is used.
            bool isBin = !string.IsNullOrEmpty(content.Header.GetValue<string>("BinCode"));
            int absEntryBin = content.Header.GetValue<int>("BinAbs");
            string warehouse = content.Header.GetValue<string>("WhsCode");

            // Full mode checks each line's Quantity, while partial mode below checks SelectedQty
            // as the quantity.
            IEnumerable<(string itemcode, string disNum, double quantity, string manType)> scannedContentPositions = content.Childs[0].Properties.Select(ln => (itemcode: ln.GetValue<string>("ItemCode"), disNum: ln.GetValue<string>("DistNumber"), quantity: ln.GetValue<double>("Quantity"), manType: ln.GetValue<string>("ManageType")));

            if (!string.IsNullOrEmpty(partial))
                scannedContentPositions = content.Childs[0].Properties.Where(it => it.GetValue<double>("SelectedQty") > 0).Select(ln => (itemcode: ln.GetValue<string>("ItemCode"), disNum: ln.GetValue<string>("DistNumber"), quantity: ln.GetValue<double>("SelectedQty"), manType: ln.GetValue<string>("ManageType")));


            var notEnoughtMaterial = new Dictionary<string, double>();
            var requestedTotals = new Dictionary<(string, string), double>();

            foreach (var it in scannedContentPositions)
            {
                double sapqty = 0;
                // ManageType "B", in any case, selects a lookup for that DistNumber; any other
                // value checks item-level stock.
                if (it.manType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (isBin)
                        sapqty = Connection.BatchSAPOnHandQtyForBin(it.disNum, it.itemcode, absEntryBin);
                    else
                        sapqty = Connection.BatchSAPOnHandQtyforWhs(it.disNum, it.itemcode, warehouse);
                }
                else
                {
                    if (isBin)
                        sapqty = Connection.ItemSAPOnHandQuantityForBin(absEntryBin, it.itemcode);
                    else
                        sapqty = Connection.ItemSAPOnHandQuantityForWhs(it.itemcode, warehouse);
                }

                // Positions sharing the same stock (item, and batch for batch items) are summed
                // before comparison with on-hand stock. Shortfalls add up under the item code.
                // Example: two lines of 5 against on-hand 3 give a total of 7.
                (string, string) stockKey = (it.itemcode, it.manType.Equals("B", StringComparison.InvariantCultureIgnoreCase) ? it.disNum : null);
                requestedTotals.TryGetValue(stockKey, out double requestedBefore);
                double requestedAfter = requestedBefore + it.quantity;
                requestedTotals[stockKey] = requestedAfter;
                // Only the part that newly exceeds stock is counted. On-hand 3 with two lines of 5
                // gives max(0,5−3)−0 = 2 for the first line, then (10−3)−2 = 5 for the second.
                double shortfall = Math.Max(0d, requestedAfter - sapqty) - Math.Max(0d, requestedBefore - sapqty);
                if (shortfall > 0)
                {
                    // Keyed by item code alone, so shortfalls from different batches of one item
                    // merge into one message line.
                    if (notEnoughtMaterial.ContainsKey(it.itemcode))
                        notEnoughtMaterial[it.itemcode] += shortfall;
                    else
                        notEnoughtMaterial[it.itemcode] = shortfall;
                }
            }

            if (notEnoughtMaterial.Count > 0)
            {
                // One line per item code, naming the summed shortfall.
                StringBuilder errors = new StringBuilder();
                foreach (var it in notEnoughtMaterial)
                {
                    if (isBin)
                        errors.AppendLine(string.Format(Translator.Translate("Not enough stock quantity for Item {0} in quantity {1}"), it.Key, it.Value));
                    else
                        errors.AppendLine(string.Format(Translator.Translate("Not enough stock quantity for Item {0} in quantity {1}"), it.Key, it.Value));
                }
                return ResponseMessage(ResponseTools.GetErrorResponse(errors.ToString()));

            }

            // No body is returned when every position is covered by stock.
            return StatusCode(HttpStatusCode.NoContent);
        }
        [HttpPut]
        [Route("api/supickandpack/su/additem")]
        public HttpResponseMessage SuInfoAddItem(BusinessItem from, string suUid)
        {

            // The SU must already be in the session under suUid. Its first child holds the item
            // lines being extended.
            BusinessItem suInfo = Session.Get<BusinessItem>(suUid);
            SubBusinessItem suItemsInfo = suInfo.Childs[0];


            string manType = (from.Header["ManageType"]);
            int lineNum = -1;
            string itemCode = (from.Header["ItemCode"]);


            var tran = suInfo.GetTransactionWMS();
            var isCW = this.Connection.IsCatchWeightItem(itemCode);
            var isSU = tran == TransactionWMS.WarehouseHandlingUnit;

            // Catch-weight items are refused only when the SU's transaction is
            // WarehouseHandlingUnit.
            if (isCW && isSU)
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));


            if (suItemsInfo.Properties.Count > 0)
            {
                lineNum = suItemsInfo.Properties.Max(ln => ln.GetValue<int>("WMSLineNum"));
            }
            lineNum++;

            int newDocLineNum = -1;

            // Each ';'-separated number carries the full Quantity. For "A;B;C" with Quantity 2,
            // suQty is 6.
            string[] disNumbers = from.Header.GetValue<string>("DistNumber").Split(';');
            var disNumCnt = disNumbers.Length;
            var suQty = disNumCnt * from.Header.GetValue<double>("Quantity");



            int docLineLineId = -2;

            // Matching is by item code only, ignoring case, so a second scan of the same item with
            // other numbers lands on the existing line.
            CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer suLine = suItemsInfo.Properties.FirstOrDefault(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

            if (suLine == null)
            {
                string inventoryUoM = this.Connection.GetInventoryUoM(itemCode);

                // A new line shows suQty but starts with Quantity 0. The increment further down
                // adds suQty, so the line ends at this amount.
                suLine = BusinessItemTools.AddLineToBusinessItem(suItemsInfo, itemCode,
                                                                                        ItemUtils.GetItemName(this.Connection.Token, itemCode),
                                                                                        suInfo["WhsCode"],
                                                                                        suInfo["WhsCode"],
                                                                                        suInfo["CardCode"],
                                                                                        suQty.ToString(), inventoryUoM, "IT", -1, -1, 0d, 0, 0d, "", "1");
                // The new line gets LineId −2 and DocLineNum −1, and takes its bin from the
                // request's BinAbs.
                suLine["ManageType"] = manType;
                suLine["LineId"] = docLineLineId;
                suLine["Highlighted"] = false;
                suLine["WMSLineNum"] = lineNum;
                suLine["DocLineNum"] = newDocLineNum;
                suLine["BinAbsEntry"] = from["BinAbs"];
                lineNum++;
            }

            int absEntry = -1;
            // AbsEntry is read only when the header has a property by that name; otherwise every
            // sub-line gets −1.
            if (from.Header.Count(pr => pr.Name.Equals("AbsEntry", StringComparison.InvariantCultureIgnoreCase)) > 0)
                absEntry = from.Header.GetValue<int>("AbsEntry");

            foreach (var it in disNumbers)
            {
                CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer suLineBatch = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
                suLineBatch["Quantity"] = from.Header["Quantity"];
                suLineBatch["DistNumber"] = it;
                suLineBatch["AbsEntry"] = absEntry;
                // Sub-line ids follow the current sub-line count. With two existing sub-lines, new
                // ones get 2, 3 and so on.
                docLineLineId = suLine.SubLines.Count;
                suLineBatch["LineId"] = docLineLineId;
                suLine.SubLines.Add(suLineBatch);
            }

            // Quantity, DisplayQty and SAPQty all get the accumulated total. An existing line of 4
            // plus suQty 6 becomes 10.
            var qty = suLine.GetValue<double>("Quantity") + suQty;
            suLine["Quantity"] = qty;
            suLine["DisplayQty"] = qty;
            suLine["SAPQty"] = qty;

            // Both checkpoints run after the line is updated, so they see the new quantities. The
            // first is the SU pick checkpoint, and the second is the picked checkpoint chosen by
            // the item's ManageType.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)suInfo["TransactionWMS"], CheckPointTypeEnum.PickItemsSuOnPickAndPack, suInfo, from, suLine);

            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)suInfo["TransactionWMS"], CheckPointValidationManager.Manager.GetCheckPointPickedType(manType), suInfo, from, suLine);
            // The whole SU, not just the changed line, is serialized back to the client.
            return new HttpResponseMessage
            {
                Content = new ObjectContent<BusinessItem>(suInfo, new System.Net.Http.Formatting.JsonMediaTypeFormatter())

            };
        }
    }
}
