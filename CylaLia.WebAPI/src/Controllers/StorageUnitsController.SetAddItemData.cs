/*
 * Two PUT endpoints of the storage-unit info screen prepare a line before it is added to an SU.
 * Both read a two-element placeholder: element 0 holds the parameters, whose first child holds the
 * SU's existing lines, and element 1 holds the line being edited. SetAddItemData fills in the
 * item's manage type, display flags, name, UoM and available stock. SetBatchAndLocation resolves
 * the bin, runs the batch queue check and sets the stock left for the chosen batch. Both reduce
 * stock by the quantities on SU lines flagged AddedInSuInfo for the same item (and batch or bin),
 * so stock already placed on the SU is not offered again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.Http;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Tools;

using CylaLia.Base.BatchManager;
using CylaLia.Base.Extensions.BusinessItem;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        [HttpPut]
        [Route("api/su/suinfo/setadditemdata")]

        public IHttpActionResult SetAddItemData(BusinessItemPlaceholder items, string itemCode)
        {
            // The placeholder needs at least two business items; with fewer, this indexing throws
            // before any work is done.
            BusinessItem parameters = items.BusinessItems[0];
            BusinessItem stackItem = items.BusinessItems[1];

            SimpleBusinessItem item = Connection.GetItemDetails(itemCode);
            var wms = BusinessItemTools.GetTransactionWMS(stackItem);
            bool isCWItem = Connection.IsCatchWeightItem(itemCode);
            // Catch-weight items are rejected only when the line's transaction WMS appears in the
            // returned disabling list.
            var WMSTransactionDisablingAddingCatchWeightToSU = SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();

            var isWMSTransactionEqualToAlowed = WMSTransactionDisablingAddingCatchWeightToSU.Contains(wms);
            if (isCWItem && isWMSTransactionEqualToAlowed)
                throw new Exception(Translator.Translate($"Adding Catch Weight item to SU is forbidden - ({itemCode})"));

            // The item master's manage type is written to both ManageType and Type, and it drives
            // the branches below.
            string manageType = item.Header["ManageType"];
            stackItem["ManageType"] = manageType;
            stackItem["Type"] = manageType;

            // BinAbs wins over BinAbsEntry when both exist; if neither exists binAbs stays 0,
            // which later selects the warehouse-level stock lookup.
            int binAbs = 0;

            if (stackItem.Header.Count(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                binAbs = stackItem["BinAbs"];
            }
            else if (stackItem.Header.Count(pr => pr.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                binAbs = stackItem["BinAbsEntry"];
            }

            string whsCode = stackItem["WhsCode"];

            // Batch-managed items get no StockQuantity here, and nothing is subtracted for
            // existing SU lines.
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                stackItem["ShowBatchSelection"] = true;
                stackItem["ShowQuantity"] = true;
                stackItem["ShowSerialSelection"] = false;
            }
            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                // Serial items are fixed to quantity 1 and read on-hand stock, but, unlike the
                // default branch, existing SU lines are not subtracted.
                stackItem["Quantity"] = 1;
                stackItem["ShowBatchSelection"] = false;
                stackItem["ShowQuantity"] = false;
                stackItem["ShowSerialSelection"] = true;

                if (binAbs > 0)
                    stackItem["StockQuantity"] = Connection.ItemOnHandQuantityForBin(binAbs, itemCode, 1);
                else
                    stackItem["StockQuantity"] = Connection.ItemOnHandQuantityForWhs(wms, itemCode, whsCode, false, 1);
            }
            else
            {
                stackItem["ShowBatchSelection"] = false;
                stackItem["ShowQuantity"] = true;
                stackItem["ShowSerialSelection"] = false;

                if (binAbs > 0)
                    stackItem["StockQuantity"] = Connection.ItemOnHandQuantityForBin(binAbs, itemCode, 1);
                else
                    stackItem["StockQuantity"] = Connection.ItemOnHandQuantityForWhs(wms, itemCode, whsCode, false, 1);

                // The first child of the parameters is the collection of SU lines.
                var suLines = parameters.Childs[0]; // will be always 0 since there is only 1 - SU1
                double subQuantity = 0;
                // Only lines for this item that carry AddedInSuInfo set to true are summed, and a
                // line without that property counts as false. With a bin, lines must also match
                // its BinAbsEntry; without one, all matching lines are summed. Example: on-hand
                // 10, flagged lines of 3 and 2 give subQuantity 5.
                if (binAbs > 0)
                    subQuantity = suLines.Properties.Where(x => x.GetValue<string>("ItemCode").EqualsICIC(itemCode) && x.Properties.Exists(prp => prp.Name.EqualsICIC("BinAbsEntry")) && x.GetValue<int>("BinAbsEntry") == binAbs && x.Properties.Exists(prp => prp.Name.EqualsICIC("AddedInSuInfo")) ? x.GetValue<bool>("AddedInSuInfo") : false).Sum(x => x.GetValue<double>("Quantity")); // Key value, because can be multiples
                else
                    subQuantity = suLines.Properties.Where(x => x.GetValue<string>("ItemCode").EqualsICIC(itemCode) && x.Properties.Exists(prp => prp.Name.EqualsICIC("AddedInSuInfo")) ? x.GetValue<bool>("AddedInSuInfo") : false).Sum(x => x.GetValue<double>("Quantity")); // Key value, because can be multiples

                // In the example above this leaves StockQuantity at 5, and the result is not
                // checked for being zero or negative.
                stackItem["StockQuantity"] -= subQuantity;
            }

            stackItem["ItemName"] = item.Header["ItemName"];
            stackItem["UoM"] = item.Header["UoM"];

            return Ok(stackItem);
        }
        [HttpPut]
        [Route("api/su/suinfosetbatchandlocation")]
        public HttpResponseMessage SetBatchAndLocation(BusinessItemPlaceholder bi, bool ignoreQuestion = false)
        {
            // Starts as 200 OK and is returned only on the success path, with batchItem as JSON
            // content.
            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);

            BusinessItem parameters = bi.BusinessItems[0];
            BusinessItem batchItem = bi.BusinessItems[1];
            var wms = BusinessItemTools.GetTransactionWMS(parameters);
            // This connection answers the bin-enabled and batch stock queries, while the
            // controller's Connection supplies bin codes and the batch queue check.
            WMSConnection c = Request.GetWMSConnection(true);

            string whsCode = batchItem["WhsCode"];
            string itemCode = batchItem.Header["ItemCode"];
            string distNumber = batchItem["DistNumber"];

            var numPerMsr = batchItem.GetValue<double>("NumPerMsr", 1.0);

            var isBinEnabled = c.BinEnabled(whsCode);
            // CatchWeightItem defaults to false when the property is absent.
            var isCatchItemm = batchItem.Header.Exists(k => k.Name.EqualsICIC("CatchWeightItem")) ? batchItem["CatchWeightItem"] : false;
            double stockQuantity = 0;

            int binAbs = batchItem["BinAbsEntry"];
            // binCode stays empty without a bin, but the displayed BinCode falls back to the
            // warehouse code.
            string binCode = binAbs > 0 ? Connection.BinCode(binAbs) : "";
            batchItem["BinCode"] = binAbs > 0 ? Connection.BinCode(binAbs) : whsCode;

            // The batch queue check runs before any stock is read. ignoreQuestion is passed
            // through, and when the check sets StatusReturnMessage, its own response ends the
            // request.
            BatchManagerMessage batchManagerMessage =
              BatchManager.Manager.CheckBatchQueue(this.Connection, parameters, (BusinessItem)null, TransactionWMS.WMSSUItemUpdateScreen, itemCode, distNumber, ignoreQuestion,
                                                   whsCode, binCode);

            if (batchManagerMessage.StatusReturnMessage)
                return batchManagerMessage.MessageReturn;

            if (isBinEnabled)
            {
                stockQuantity = c.BatchOnHandQuantityForBin(wms, distNumber, itemCode, binAbs, 1);
            }
            else
            {
                stockQuantity = c.BatchOnHandQuantityForWhs(wms, distNumber, itemCode, whsCode, 1);
            }

            // For items that are not catch weight, stock is converted by dividing by NumPerMsr,
            // which defaults to 1.0, and rounded away from zero to QtyPrecision. Example: 25 / 12
            // = 2.0833, which becomes 2.08 at precision 2. Catch-weight stock stays unconverted.
            if (!isCatchItemm)
                stockQuantity = Math.Round(stockQuantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

            var parentLinkedSubBusinessItemContainers = parameters.Childs[0];

            double subQuantity = 0;
            // Same summing rule as in SetAddItemData, but lines must also match the batch
            // DistNumber.
            if (isBinEnabled)
                subQuantity = parentLinkedSubBusinessItemContainers.Properties.Where(x => x.GetValue<string>("ItemCode").EqualsICIC(itemCode) && x.GetValue<string>("DistNumber").EqualsICIC(distNumber) && x.Properties.Exists(prp => prp.Name.EqualsICIC("BinAbsEntry")) && x.GetValue<int>("BinAbsEntry") == binAbs && x.Properties.Exists(prp => prp.Name.EqualsICIC("AddedInSuInfo")) ? x.GetValue<bool>("AddedInSuInfo") : false).Sum(x => x.GetValue<double>("Quantity")); // since DistNumber Key value, because can be multiples
            else
                subQuantity = parentLinkedSubBusinessItemContainers.Properties.Where(x => x.GetValue<string>("ItemCode").EqualsICIC(itemCode) && x.GetValue<string>("DistNumber").EqualsICIC(distNumber) && x.Properties.Exists(prp => prp.Name.EqualsICIC("AddedInSuInfo")) ? x.GetValue<bool>("AddedInSuInfo") : false).Sum(x => x.GetValue<double>("Quantity")); // since DistNumber Key value, because can be multiples

            stockQuantity -= subQuantity;

            // A result of zero or less is an error. Example: 5 on hand with 5 already flagged on
            // the SU leaves 0, which is rejected.
            if (stockQuantity > 0)
            {
                batchItem["DistNumber"] = distNumber;
                batchItem["StockQuantity"] = stockQuantity;
            }
            else
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Not enough stock quantity for batch: {0}"), distNumber));

            msg.Content = new ObjectContent<BusinessItem>(batchItem, new JsonMediaTypeFormatter());

            return msg;
        }


    }
}
