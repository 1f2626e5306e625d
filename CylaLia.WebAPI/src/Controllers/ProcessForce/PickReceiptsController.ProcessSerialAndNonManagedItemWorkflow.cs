/*
 * Records a scanned serial-managed or non-managed item on an existing pick receipt line and runs
 * the follow-up workflow. The PUT endpoint validates the placeholder and takes the document from
 * item 0 and the scanned value from item 1. It loads the pick receipt through the matching
 * existing sub line's DocEntry, maps and checks UDFs, and delegates the quantity handling. It then
 * optionally processes a storage unit action, updates the receipt and prints line labels.
 * AddItemToDocument builds one distribution sub line, plus a bin allocation linked to it by LineId
 * when bins are shown, and accumulates the line quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.UDF;
using BusinessProperty = CylaLia.WebAPI.Model.BusinessItem.BusinessProperty;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model;
using NLog;
using NLog.Fluent;
using System.Linq.Expressions;
using System.Web.Http.Results;
using CylaLia.Base;
using Task = System.Threading.Tasks.Task;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Appends the scanned quantity to the given line and returns, through binRefLineId, the
        /// LineId that ties the new sub line to its bin allocation.
        /// </summary>
        private void AddItemToDocument(BusinessItem value, string itemCode, double fromQty, SubBusinessItemContainer line, string distNumber, out int binRefLineId)
        {
            SubBusinessItemContainer newSubLine = new SubBusinessItemContainer();

            // An empty distribution number falls back to the item code, so a non-managed item
            // "A100" is keyed as "A100".
            newSubLine.Properties["DistNumber"] = string.IsNullOrEmpty(distNumber) ? itemCode : distNumber;

            newSubLine.Properties["Quantity"] = fromQty;


            var mnfSerialFromItem = value.GetValue<string>("MnfSerial");
            var lotNumberFromItem = value.GetValue<string>("LotNumber");


            // Missing manufacturer serial or lot number are stored as empty strings rather than
            // null.
            newSubLine.Properties["MnfSerial"] = !string.IsNullOrEmpty(mnfSerialFromItem) ? mnfSerialFromItem : string.Empty;
            newSubLine.Properties["LotNumber"] = !string.IsNullOrEmpty(lotNumberFromItem) ? lotNumberFromItem : string.Empty;


            // LineId is the sub line count before the add, so the first sub line gets 0 and the
            // third gets 2.
            binRefLineId = line.SubLines.Count();
            newSubLine.Properties["LineId"] = binRefLineId;
            line.SubLines.Add(newSubLine);

            //add UserField

            if (value.UserFields.Count > 0)
                newSubLine.UserFields.AddRange(value.UserFields);

            // BINS

            if (value.GetValue("ShowBinSelection", false))
            {
                SubBusinessItemContainer newBinSubLine = new SubBusinessItemContainer();

                // The scanned bin code is resolved to its bin absolute entry through the
                // connection.
                int BinAbsEntry =
                    WarehouseExtensions.BinAbsEntry(Connection,
                        value.GetValue<string>("BinCode"), "");
                newBinSubLine.Properties["BinAbsEntry"] = BinAbsEntry;
                newBinSubLine.Properties["Quantity"] = fromQty;

                newBinSubLine.Properties["LineId"] = binRefLineId;
                // The bin line takes distNumber as passed, without the item-code fallback used for
                // the sub line.
                newBinSubLine.Properties["DistNumber"] = distNumber;
                line.BinAllocations.Add(newBinSubLine);


            }



            //TO SET DISPLAY QUANTITY
            line.Properties["Quantity"] += fromQty;
            // Display text is picked over open quantity: adding 2 to a line at 1 with OpenQuantity
            // 10 shows "3/10" in the configured quantity format.
            line.Properties["DisplayQty"] =
                $"{line.Properties["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{line["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}";

        }
        
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/PickReceipts/ProcessSerialAndNonManagedItemWorkflow")]
        public HttpResponseMessage ProcessSerialAndNonManagedItemWorkflow(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            // Validation runs before the placeholder's items are indexed.
            ValidateItemWorkflow(items);


            WMSConnection connection = this.Connection;
            // Item 0 is the document and item 1 the scanned value; both are read by position.
            BusinessItem document = items.BusinessItems[0];
            BusinessItem value = items.BusinessItems[1];
            SubBusinessItemContainer existingSubLine =
                GetExistingLineFromDocument(items);
            document["ItemCode"] = ""; // case when we leave manual item code and insert value from upper line

            IPickReceipt pickReceipt = (connection.PFCompany as CylaLia.ProcessForce.API.IProcessForceCompany).
                    CreatePFObject(CylaLia.ProcessForce.API.Core.ObjectTypes.PickReceipt) as
                IPickReceipt;

            if (existingSubLine != null)
            {
                // The sub line's DocEntry loads the pick receipt and is later parsed as the
                // integer key for label printing.
                string key = existingSubLine["DocEntry"].ToString();
                pickReceipt.GetByKey(key);
                string uniqueDistNumber = value.GetValue<string>("DistNumber");
                string itemCode = value.GetValue<string>("ItemCode");
                // Same item-code fallback as in AddItemToDocument, so a non-managed item is
                // identified by its code.
                if (string.IsNullOrEmpty(uniqueDistNumber))
                    uniqueDistNumber = itemCode;
                
                // UDFs shown in the main view are mapped onto the sub line before the required-UDF
                // check runs.
                UDFControllerTools.MapUdfShowedInMainToUdf(Connection, value, existingSubLine, "@CT_PF_PRE1");
                this.CheckRequiredUDFWithPopUpTimerAndSimilarSapTransact(document, value, existingSubLine);
                double qtyValueForScan;
                int wbAbs;


                // Produces the scanned quantity and wbAbs, which feed the SU action and the
                // receipt update.
                this.HandleAddingItemToDocumentAndWorkflow(document, value,
                    existingSubLine, pickReceipt, uniqueDistNumber, out qtyValueForScan, out wbAbs, false);

                bool isSuActionPresent =
                    !string.IsNullOrEmpty(value.GetValue<string>("SUAction"));

                if (isSuActionPresent)
                {
                    // Finds the document line with the same item code (case-insensitive) and
                    // LineNum; its SUAction, if it has one, replaces the scanned value's.
                    var suLine = document.Childs[0].Properties.Where(k =>
                        k.GetValue<string>("ItemCode")
                            .Equals(value.GetValue<string>("ItemCode"),
                                StringComparison.InvariantCultureIgnoreCase) &&
                        k.GetValue<int>("LineNum")
                            .Equals(value.GetValue<int>("LineNum"))).FirstOrDefault();


                    if (suLine != null && suLine.Properties.Exists(k => k.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)))
                        value["SUAction"] = suLine["SUAction"];

                    this.ProcessSUAction(items, existingSubLine, wbAbs);
                    
                    // The displayed line quantity is recalculated after the SU action has been
                    // applied.
                    this.SetQuantityDisplayedForLineAfterAddingSU(document, value, existingSubLine);
                 }


                // Applies the scanned quantity and distribution number to the loaded pick receipt.
                this.UpdatePickReceiptAfterPick(document, value, pickReceipt, existingSubLine, qtyValueForScan,
                    uniqueDistNumber, itemCode, "");

                PrinterTools.Manager.PrintLabelsTask(connection, "PickReceiptLine", printerName,
                    int.Parse(key));
            }

            // The document is returned even when no existing sub line was found, with only its
            // ItemCode cleared.
            return ResponseTools.GetResponse<BusinessItem>(document);
        }

    }
}
