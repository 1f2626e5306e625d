/*
 * Prepares one pick-list line for editing its batch quantity and returns it as JSON. The request
 * holds two business items: the first is the whole pick-and-pack document and the second is the
 * line being edited. The matching BinData row of the edited item and the matching Items row of the
 * document are found by WMS line number. If the row's storage unit is marked as existing, control
 * passes to StartExistingSUWorkflow. Otherwise the edited item gets released, open, stock and pick
 * quantities built from the row, the batch's on-hand stock and per-line totals from
 * PickAndPackUnassignedManager.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using System.Web.Http.ModelBinding;
using System.ComponentModel.Design;
using CylaLia.WebAPI.Model;
using System.CodeDom;
using Newtonsoft.Json;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// wmsLineNum selects the BinData row, scannerQty replaces the picked quantity when it is
        /// not zero, and LineId selects a sub line of the matching Items row.
        /// </summary>
        [HttpPut]
        [Route("api/pickandpack/EditPickListsBatch")]
        public HttpResponseMessage EditPickListsBatch(BusinessItemPlaceholder items, int wmsLineNum = -1, double scannerQty = 0, int LineId = -1)
        {
            // The placeholder must carry at least two business items, since indexes 0 and 1 are
            // read directly.
            var start = items.BusinessItems[0];

            var newItem = items.BusinessItems[1];

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var wmsConnection = Connection;

            var transactionWMS = CylaLia.Base.Tools.BusinessItemTools.GetTransactionWMS(newItem);

            var row = newItem.Childs.FirstOrDefault(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);

            var topRow = start.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == newItem["WmsLineNum"]);

            // SUCode is read only when the row has that property; an empty code skips the storage
            // unit check below.
            string sUCode = ((List<BusinessProperty>)row.Properties).Exists(x => (x.Name).EqualsICIC("SUCode")) ? row["SUCode"] : string.Empty;
            string code = newItem["ItemCode"];

            var isCatchWeight = wmsConnection.IsCatchWeightItem(code);
            var enableArea = start.GetValue<bool>("EnableArea", false);

            if (!string.IsNullOrEmpty(sUCode))
            {

                var licensePlate = DocumentsTools.GetMasterLicensePlate(start.LicensePlates, sUCode);

                if (licensePlate != null)
                {
                    bool existingSU = licensePlate.Header.GetValue<bool>("ExistingSU");
                    if (existingSU)
                    {
                        // Returns early, so none of the quantity fields below are set on the
                        // edited item.
                        return StartExistingSUWorkflow(start, licensePlate["SUCode"], null, "PickAndPack");
                    }
                }
            }

            UpdateSUItem(start, newItem, row);


            double toPartQty = row["Quantity"];
            double toFinAllow = 0;
            // The over-picking allowance is the base document's ordered quantity only when the
            // configuration flag is on, otherwise 0.
            double overPickingToBaseDocumentQty = base.CustomConfiguration.ReadBoolValue("PickAndPackEnableOverPickingToBaseDocumentOpenQuantity") ? (double)newItem["OrderedBaseDoc"] : 0;

            // The bin comes from BinAbs first, then BinAbsEntry, and 0 means no bin, which later
            // selects the warehouse-level stock query.
            int BinAbsEntryExternal = ((List<BusinessProperty>)row.Properties).Exists(k => k.Name.Equals("BinAbs")) ? row.Properties.GetValue<int>("BinAbs") : (((List<BusinessProperty>)row.Properties).Exists(k => k.Name.Equals("BinAbsEntry")) ? row.Properties.GetValue<int>("BinAbsEntry") : 0);

            // Changing the batch number is allowed only when the row has released quantity and
            // area handling is off.
            newItem["PickAndPackAllowChangeDistNumber"] = row.GetValue<double>("RelQtty") > 0 && enableArea == false;

            var topLine = topRow.SubLines.FirstOrDefault(k => k["LineId"] == LineId);

            if (topLine != null && topLine.GetValue<string>("LineType").EqualsICIC("CW_info")) return ResponseTools.GetErrorResponse("");

            // For example, RelQtty 10, allowance 2 and QuantityInSu 4 give 8; a negative result is
            // clamped to 0.
            toFinAllow = row.GetValue<double>("RelQtty") + overPickingToBaseDocumentQty - row.GetValue<double>("QuantityInSu", 0);

            if (toFinAllow < 0)
                toFinAllow = 0;

            newItem["RelQtty"] = toFinAllow;

            int binAbsEntry = BinAbsEntryExternal;
            string distNumber = row["DistNumber"];
            var UoMFactor = newItem.GetValue<double>("NumPerMsr", 1.0);
            double OnHandQty = 0;
            string whsCode = newItem["WhsCode"];

            newItem["PickQtty"] = row["PickQtty"];
            newItem["PreviousQuantity"] = isCatchWeight ? 0.0 : row["PickQtty"];
            newItem["DistNumber"] = row["DistNumber"];
            newItem["BinAbsEntry"] = binAbsEntry;
            newItem["QuantityCatchWeight"] = 1.0;
            // This provisional open quantity is replaced near the end of the method by the
            // line-level figure.
            newItem["OpenQuantity"] = newItem["BinEnabled"] && BinAbsEntryExternal > 0 ? row["RelQtty"] - row.GetValue<double>("QuantityInSu", 0) : topRow["OpenQuantity"];
            if ((double)newItem["OpenQuantity"] < 0)
                newItem["OpenQuantity"] = 0;

            newItem["LineId"] = row["LineId"];
            int baseDocEntry = newItem.GetValue<int>("BaseDocEntry");
            string baseDocType = newItem.GetValue<string>("BaseDocumentType");

            // With a bin the batch stock is taken for that bin, otherwise for the whole warehouse.
            if (binAbsEntry > 0)
                OnHandQty = wmsConnection.BatchOnHandQuantityForBin(transactionWMS, distNumber, code, binAbsEntry, 1.0, -1, true, true, baseDocEntry, baseDocType, true);
            else
                OnHandQty = wmsConnection.BatchOnHandQuantityForWhs(transactionWMS, distNumber, code, whsCode);

            bool useSUoM = base.CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
            // Converts stock to sales units, for example 24 on hand with NumPerMsr 6 gives 4,
            // rounded to the configured quantity precision.
            if (useSUoM)
                OnHandQty = Math.Round(OnHandQty / UoMFactor, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

            // In the sales UoM branch the released quantity is added as it is. In the other
            // branch only the SU quantity is scaled, so the two formulas treat units differently.
            if (useSUoM)
                newItem["StockQuantity"] = OnHandQty + (double)row["RelQtty"];
            else
                newItem["StockQuantity"] = OnHandQty + (double)row["RelQtty"] - (row.GetValue<double>("QuantityInSu", 0)) * UoMFactor;
            // A scanned quantity wins; without one, the picked quantity is used, except that
            // catch-weight items start at 0.
            if (scannerQty != 0)
                newItem["Quantity"] = scannerQty;
            else { 
                newItem["Quantity"] = newItem["PickQtty"];
                if (isCatchWeight)
                    newItem["Quantity"] = 0;
            }

            newItem["EditBatchQty"] = true;

            // -1 marks a row that has no Pkl2LinNum property.
            if (row.Properties.Count(pr => pr.Name == "Pkl2LinNum") > 0)
                newItem["Pkl2LinNum"] = row.GetValue<double>("Pkl2LinNum");
            else
                newItem["Pkl2LinNum"] = -1;

            int pickAbsEntry = newItem.GetValue<int>("PickAbsEntry");
            int pickLineNum = newItem.GetValue<int>("PickLineNum");
            double LineOrderedQuantity = PickAndPackUnassignedManager.GetOrderedForLine(start, pickAbsEntry, pickLineNum);
            double LineRelQuantity = PickAndPackUnassignedManager.GetRelQuantityForLine(start, pickAbsEntry, pickLineNum);
            double LineRelQuantityForLineAndDistNumber = PickAndPackUnassignedManager.GetRelQuantityForLineAndDistNumber(start, pickAbsEntry, pickLineNum, distNumber, binAbsEntry);
            double LinePickedQuantityForLine = PickAndPackUnassignedManager.GetPickedQuantityForLine(start, pickAbsEntry, pickLineNum, "");

            // Quantity released to other batches or bins counts as used, but this batch's own
            // release stays open: ordered 20, picked 5, released 8, of which 3 are for this batch
            // and bin, gives 20 - (5 + 8 - 3) = 10.
            double OpenQuantity = LineOrderedQuantity - (LinePickedQuantityForLine + LineRelQuantity - LineRelQuantityForLineAndDistNumber);

            newItem["OpenQuantity"] = OpenQuantity;

            // Runs last, after all quantities are set, and just before the item is written to the
            // response.
            UpdateValuesFromBase(newItem);
            response.Content = new ObjectContent<BusinessItem>(newItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
