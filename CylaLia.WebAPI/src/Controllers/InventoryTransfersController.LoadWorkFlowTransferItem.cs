/*
 * Handles one scanned item on an inventory transfer document that is held as a BusinessItem. It
 * works out batch, quantity, warehouse and bin from the barcode decoder and the document header,
 * then runs the batch queue check. After that it either adds a sub-line straight away and returns
 * the updated document, or hands off to the TransferItem workflow. HandleScanBatchItem narrows the
 * document lines sharing one WMSLineNum to those the scanner accepts, and GetDismissList returns a
 * fixed No/Yes choice list.
 */
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.WorkflowStepSettings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools;
using static CylaLia.Base.Tools.ItemQuantityTools;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using Microsoft.CSharp.RuntimeBinder;
using OpenNETCF.IoC;
using SAPbobsCOM;
using CylaLia.WMS.API.BOCache;
using System.Net.Http;
using System.Net.Http.Formatting;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// The starting line is the first document line whose ItemCode matches case-insensitively.
        /// The default-bin branch below can replace it. The batch from the decoder wins over any
        /// batch found later, and tmpItemWmsLineNum uses -1 to mean not supplied.
        /// </summary>
        private HttpResponseMessage LoadWorkFlowTransferItem(BusinessItem value, WMSConnection conn, string itemCode, int wmsLineNum, BarcodeDecoder decoder, string scannerValue, bool ignoreQuestion = false, bool scannerSource = false, int tmpItemWmsLineNum = -1)
        {
            var tmpResponse = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var tmpLine = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"].ToString().Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
            var tmpTransaction = BusinessItemTools.GetTransactionWMS(value);
            var tmpBOCache = RootWorkItem.Services.Get<IBOCacheService>();
            bool tmpUseSalesUoM = CustomConfigurationManager.GetReader(conn).ReadBoolValue("StockTransferUseSalesUoM");
            string tmpBatch = decoder.GetBatch();
            // If the raw scan is just the item code itself and the decoded batch is not a known
            // batch number, the decoded value is dropped. This keeps an item-code scan from being
            // taken as a batch.
            if (!string.IsNullOrEmpty(itemCode) && !WarehouseExtensions.IsBatchNumber(conn, tmpBatch) && StringExtensions.EqualsICIC(itemCode, decoder.RawData))
                tmpBatch = string.Empty;
            double tmpQuantity = decoder.GetQuantity();
            string tmpBinCode = "";
            string tmpWhsCode = value.Header["WhsCode"];
            BatchManagerMessage tmpBatchMessage;
            // A zero quantity means the barcode carried none. A default quantity is then looked up
            // from the UoM barcode, but only when the item has a UoM group (entry above -1) and
            // StockTransferUseSalesUoM is off. Otherwise it stays 0.
            if (tmpQuantity == 0d)
            {
                string tmpItemIdentifier = decoder.GetItemCodeIdentifier();
                // Without a separate item identifier in the barcode, the whole raw scan is used as
                // the UoM barcode key.
                if (string.IsNullOrEmpty(tmpItemIdentifier))
                    tmpItemIdentifier = decoder.RawData;
                int tmpUomGroupEntry = ItemsExtensions.GetItemUomGroupEntry(Connection, itemCode);
                if (tmpUomGroupEntry > -1 && !tmpUseSalesUoM)
                    tmpQuantity = ItemsExtensions.GetItemDefaultQtyFromUomBarcode(Connection, itemCode, tmpItemIdentifier, tmpUomGroupEntry);
            }
            // Bin and warehouse resolution only runs when the header has a DefaultBinCode
            // property, even if that property is empty. Without the property, the header warehouse
            // and an empty bin go straight to the batch queue check.
            if (value.Header.Exists(prp => prp.Name.Equals("DefaultBinCode", StringComparison.InvariantCultureIgnoreCase)))
            {
                tmpBinCode = value.Header["DefaultBinCode"];
                var tmpBatchItem = new BusinessItem();
                if (string.IsNullOrEmpty(tmpBinCode))
                {
                    // When no default bin is set, the scan is resolved against every line with
                    // this WMSLineNum; First() throws if no line has that number, and the working
                    // line is taken again from the lines left after filtering.
                    var tmpFindLines = value.Childs[0].Properties.Where(pr => pr["WMSLineNum"] == wmsLineNum).ToList();
                    tmpLine = tmpFindLines.First();
                    // HandleScanBatchItem removes the lines the scanner rejected from
                    // tmpFindLines. It throws if none are left.
                    tmpBatchItem = HandleScanBatchItem(conn, decoder, scannerValue, tmpFindLines);
                    tmpLine = tmpFindLines.First();
                    // The warehouse now comes from the matched scan result rather than the
                    // document header. A bin is set only if that result carries a BinAbsEntry.
                    tmpWhsCode = tmpBatchItem.Header["WhsCode"];
                    if (tmpBatchItem.Header.Exists(pr => pr.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        int tmpBinAbsEntry = tmpBatchItem.Header["BinAbsEntry"];
                        tmpBinCode = WarehouseExtensions.BinCode(conn, tmpBinAbsEntry);
                    }
                }
                // DistNumber from the scan result fills the batch only when the decoder gave none.
                if (string.IsNullOrEmpty(tmpBatch) && tmpBatchItem.Header.Exists(prp => prp.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)))
                    tmpBatch = tmpBatchItem.Header["DistNumber"];
                var tmpBatchWorkflow = WorkflowStepSettings.Manager.GetValue<ItemDetailsBatchWorkflowEnum>(conn, tmpTransaction, "ItemDetailsBatchWorkflow");
                // A bin is picked from the queue only when all three hold: the warehouse uses
                // bins, no bin is known yet, and the workflow setting is SelectBinFromQueue. A
                // returned entry of 0 or less leaves the bin empty.
                if (WarehouseExtensions.BinEnabled(conn, tmpWhsCode) && string.IsNullOrEmpty(tmpBinCode) && tmpBatchWorkflow == ItemDetailsBatchWorkflowEnum.SelectBinFromQueue)
                {
                    int tmpBinAbs = ManageBatch.Manager.GetFirstBinAbsForBatchBasedOnQueueType(tmpTransaction, conn, itemCode, tmpBatch, tmpWhsCode, value, wmsLineNum);
                    if (tmpBinAbs > 0)
                        tmpBinCode = WarehouseExtensions.BinCode(conn, tmpBinAbs);
                }
            }
            // When the batch check sets StatusReturnMessage, its prepared response is returned as
            // is and nothing is added. ignoreQuestion is passed so a repeated call can get past a
            // question already answered.
            tmpBatchMessage = BatchManager.Manager.CheckBatchQueue(Connection, value, null, TransactionWMS.InventoryTransfer, itemCode, tmpBatch, ignoreQuestion, tmpWhsCode, tmpBinCode);
            if (tmpBatchMessage.StatusReturnMessage)
                return tmpBatchMessage.MessageReturn;
            // The direct add is only attempted when neither manual-quantity setting is on, since
            // the && short-circuits. If either setting is on, or AddSubLineFromScan returns false,
            // control falls through to the workflow instead.
            if (!(CustomConfiguration.ReadBoolValue("CommonConfirmQtyWhenScanData") || CustomConfiguration.ReadBoolValue("StockTransferForceManualQty"))
                && BusinessItemTools.AddSubLineFromScan(tmpTransaction, Connection, tmpLine, tmpBatch, tmpQuantity, 0, "", 1d, null, null, false, null, null))
            {
                // Validation uses the check point type derived from the line's ManageType, with
                // the line and its user fields as context.
                CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.InventoryTransfer, CheckPointValidationManager.Manager.GetCheckPointPickedType(tmpLine["ManageType"]), value, lineProperties: tmpLine, udf: tmpLine.UserFields);
                var tmpSUTools = new SUTools();
                // HelperQty recalculates the quantity properties of the document after the
                // sub-line was added.
                var tmpHelperQty = new HelperQty(value, tmpLine.Properties, Connection, itemCode, -1, tmpSUTools.GetLicensePlateFromShortValue(conn, value.LicensePlates, true), -1, false, "", false, false, true, false, null, false);
                tmpHelperQty.SetQuantityProperty();
                DocumentsTools.SetTitleInfo(value);
                // The cache gets the full document before it is thinned, so only the response
                // carries the reduced copy.
                tmpBOCache.UpdateBO(value);
                value = tmpBOCache.ThinnerBO(value);
                tmpResponse.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
                return tmpResponse;
            }
            // The temporary line number is stored on the document only when a real value was
            // passed.
            if (tmpItemWmsLineNum != -1)
                value["TmpItemWmsLineNum"] = tmpItemWmsLineNum;
            // The workflow gets the line's ordered and open quantities in both units, its
            // warehouse, and the WMSLineNum from the line itself. It also gets the resolved bin,
            // batch and scanned quantity, in the oneSteps mode.
            return Workflow(value, "TransferItem", itemCode, tmpLine.GetValue<double>("Quantity"), tmpLine.GetValue<double>("QuantityBaseUnits"), "", tmpLine.GetValue<string>("WhsCode"), "", tmpLine.GetValue<double>("OpenQuantity"), tmpLine.GetValue<double>("OpenQuantityBaseUnits"), tmpBinCode, tmpBatch, tmpQuantity, tmpLine.GetValue<int>("WMSLineNum"), "oneSteps", "", scannerSource);
        }

        /// <summary>
        /// Modifies findLines in place: every line whose scan result is not "OK" is removed. The
        /// caller relies on this to pick its working line.
        /// </summary>
        private BusinessItem HandleScanBatchItem(WMSConnection conn, BarcodeDecoder decoder, string scannerValue, List<SubBusinessItemContainer> findLines)
        {
            var tmpScanner = new HelperScanner(decoder, conn);
            var tmpBatchItem = new BusinessItem();
            var tmpLinesToRemove = new List<SubBusinessItemContainer>();
            string tmpResult = "";
            bool tmpMatched = false;
            for (int i = 0; i < findLines.Count(); i++)
            {
                var tmpLine = findLines[i];
                // Each line is scanned into its own item, and the item of the first matching
                // line is the one returned.
                var tmpLineItem = new BusinessItem();
                tmpLineItem.Header["ItemCode"] = tmpLine["ItemCode"];
                tmpLineItem.Header["WhsCode"] = tmpLine["WhsCode"];
                // Each line gets a fresh item seeded with that line's ItemCode and WhsCode, so one
                // line's scan result cannot leak into another.
                tmpResult = tmpScanner.HandleScanBatchItem(new BusinessItem(), tmpLineItem, scannerValue);
                if (tmpResult != "OK")
                    tmpLinesToRemove.Add(tmpLine);
                else if (!tmpMatched)
                {
                    tmpBatchItem = tmpLineItem;
                    tmpMatched = true;
                }
            }
            // Removal waits until after the loop so the index-based iteration over findLines is
            // not disturbed.
            foreach (var tmpLine in tmpLinesToRemove)
                findLines.Remove(tmpLine);
            // The exception message is tmpResult from the last line tried. For example, if three
            // lines all fail, the third line's message is thrown.
            if (findLines.Count == 0)
                throw new Exception(tmpResult);
            return tmpBatchItem;
        }

        /// <summary>
        /// Returns two items, No with code N and Yes with code Y. Their WMSLineNum values are 0 and
        /// 1, and their names are translated.
        /// </summary>
        [HttpGet]
        [Route("api/inventorytransfer/GetDismissList" , Name = "GetDismissList")]
        public HttpResponseMessage GetDismissList()
        {
            var tmpResponse = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var tmpList = new List<SimpleBusinessItem>();
            var tmpValueN = new SimpleBusinessItem();
            tmpValueN.Header.Add(new BusinessProperty() { Name = "DismissCode", Value = "N" });
            tmpValueN.Header.Add(new BusinessProperty() { Name = "DismissName", Value = Translator.Translate("No") });
            tmpValueN.Header.Add(new BusinessProperty() { Name = "WMSLineNum", Value = 0 });
            var tmpValueY = new SimpleBusinessItem();
            tmpValueY.Header.Add(new BusinessProperty() { Name = "DismissCode", Value = "Y" });
            tmpValueY.Header.Add(new BusinessProperty() { Name = "DismissName", Value = Translator.Translate("Yes") });
            tmpValueY.Header.Add(new BusinessProperty() { Name = "WMSLineNum", Value = 1 });           
            tmpList.Add(tmpValueN);
            tmpList.Add(tmpValueY);
            tmpResponse.Content = new ObjectContent<List<SimpleBusinessItem>>(tmpList, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            // The pagination header is built from fixed arguments, because the list never changes
            // size.
            tmpResponse.Headers.Add("X-Pagination", Tools.ResponseTools.GetPaginationHeaderString(Request, "GetDismissList", 0, 2, 1, 2));
            return tmpResponse;
        }
    }
}
