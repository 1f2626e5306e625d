/*
 * Handles a PUT request that applies a batch's selected stock to a pick list line and returns the
 * updated line as JSON. It takes two business items from the placeholder: a temporary batch
 * carrying license plates, and the pick-order batch line. A batch queue check runs first and can
 * end the request with its own response. Otherwise the selected quantities of the matching batch
 * are added to the line's stock quantity, and the open quantity is recomputed from the ordered,
 * picked and released amounts. The entered quantity is then reset, and UpdateValuesFromBase
 * derives the weight-based fields before the line is serialized.
 */
using CylaLia.Base.BatchManager;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using SAPbobsCOM;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using DataTable = System.Data.DataTable;
using WMSConnection = CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
        [HttpPut, Route("api/PickAndPack/SetStockQtyBatch")]
        public HttpResponseMessage SetStockQtyBatch(BusinessItemPlaceholder bi, bool ignoreQuestion = false)
        {
            // The placeholder must hold at least two items; the first is the batch with license
            // plates, the second the line being updated.
            var tempBatch = bi.BusinessItems[0];
            var orderBatch = bi.BusinessItems[1];
            var businessName = BusinessItemTools.GetTransactionWMS(tempBatch);
            var wmsConnection = Request.GetWMSConnection(true);
            string whsCode = orderBatch.GetValue<string>("WhsCode");
            string itemCode = orderBatch.GetValue<string>("ItemCode");

            string type = orderBatch.GetValue<string>("Type");
            string uom = orderBatch.GetValue<string>("UoM");
            string distNumber = orderBatch.GetValue<string>("DistNumber");
            int binAbsEntry = orderBatch.GetValue<int>("BinAbsEntry", 0);
            bool isCatchWeightItem = orderBatch.GetValue<bool>("CatchWeightItem");
            dynamic numPerMsr = orderBatch["NumPerMsr"];
            bool changeBatch = orderBatch.GetValue<bool>("ChangeBatch");
            bool binEnabled = wmsConnection.BinEnabled(whsCode);
            int wmsLineNum = orderBatch.GetValue<int>("WMSLineNum", -1);
            // With no bin (BinAbsEntry missing or 0), the queue check receives an empty bin code.
            string binCode = binAbsEntry > 0 ? Connection.BinCode(binAbsEntry) : "";

            BatchManagerMessage batchManagerMessage = BatchManager.Manager.CheckBatchQueue(
                Connection, tempBatch, null, TransactionWMS.Picking_PickListBatch, itemCode, distNumber, ignoreQuestion, whsCode,
                binCode);

            // When the queue check reports a status, its prepared response is returned and the
            // line is left unchanged.
            if (batchManagerMessage.StatusReturnMessage)
                return batchManagerMessage.MessageReturn;

            SetStockQtyBatchMethod(businessName, wmsConnection, orderBatch, true);

            // License plates are filtered by bin only when a bin is set; otherwise all plates
            // count. SelectedQty is summed over properties whose ManageType is "B" and whose
            // DistNumber matches, both compared with EqualsICIC.
            double setStock = tempBatch.LicensePlates.Where(whs =>
                    (!(binAbsEntry > 0) || whs["BinAbs"] == binAbsEntry)).SelectMany(w => w.Childs).SelectMany(e => e.Properties)
                .Where(w => w.GetValue<string>("ManageType").EqualsICIC("B") &&
                            w.GetValue<string>("DistNumber").EqualsICIC(distNumber)).Sum(it => it.GetValue<double>("SelectedQty"));

            orderBatch.Header["StockQuantity"] += setStock;

            int pickAbsEntry = orderBatch.GetValue<int>("PickAbsEntry");
            int pickLineNum = orderBatch.GetValue<int>("PickLineNum");

            double ordered = PickAndPackUnassignedManager.GetOrderedForLine(tempBatch, pickAbsEntry, pickLineNum);
            double quantityForLine = PickAndPackUnassignedManager.GetRelQuantityForLine(tempBatch, pickAbsEntry, pickLineNum);
            double onHand = PickAndPackUnassignedManager.GetRelQuantityForLineAndDistNumber(tempBatch, pickAbsEntry, pickLineNum, distNumber, binAbsEntry);
            double pickedLine = PickAndPackUnassignedManager.GetPickedQuantityForLine(tempBatch, pickAbsEntry, pickLineNum);
            if (isCatchWeightItem)
            {
                // For catch-weight items the picked quantity is divided by NumPerMsr and rounded
                // to the configured precision, e.g. 25 / 2 gives 12.5.
                pickedLine = Math.Round(pickedLine / numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
            }
            double openBatch = ordered - (pickedLine + quantityForLine - onHand);

            if (changeBatch)
                openBatch = Math.Min(orderBatch.GetValue<double>("OpenQuantity"), orderBatch.GetValue<double>("StockQuantity"));

            orderBatch["OpenQuantity"] = openBatch;
            orderBatch["Quantity"] = 0;
            // Quantity is zeroed on the line above, so PreviousQuantity also receives 0.
            orderBatch["PreviousQuantity"] = orderBatch["Quantity"];

            SetQty(tempBatch, orderBatch);
            UpdateValuesFromBase(orderBatch);

            HttpResponseMessage returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
            returnMessage.Content = new ObjectContent<BusinessItem>(orderBatch, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return returnMessage;
        }

        /// <summary>
        /// Multiplies each base quantity by NumPerMsr, which defaults to 1, so the KG fields equal
        /// the base values when no factor is set; e.g. StockQuantity 4 with NumPerMsr 2.5 gives 10.
        /// A missing RelQtty counts as 0.
        /// </summary>
        private void UpdateValuesFromBase(BusinessItem from)
        {
            double numPerMsr = from.GetValue<double>("NumPerMsr", 1);
            from["StockQuantityKG"] = from["StockQuantity"] * numPerMsr;
            from["RelQttyKG"] = from.GetValue<double>("RelQtty", 0) * numPerMsr;
            from["PreviousQuantityKG"] = from["PreviousQuantity"] * numPerMsr;
            from["OpenQuantityKG"] = from["OpenQuantity"] * numPerMsr;
        }
    }
}
