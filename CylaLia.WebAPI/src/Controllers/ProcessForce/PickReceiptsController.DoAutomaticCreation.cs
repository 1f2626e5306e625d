/*
 * Runs the automatic creation of batch or serial numbered pick receipt lines and the pick receipt
 * scanner endpoints. DoAutomaticCreation checks the request, hands ProcessItemForAutomaticCreation
 * to the batch or serial generator as a callback, then walks the newly created sub-lines of the
 * matching document line. For each one it adds the number to the ProcessForce pick receipt,
 * applies SU actions and, on the last one, prints labels. The scanner endpoints decode a barcode
 * and either look up a pick receipt or manufacturing order by number or route an item scan to a
 * document line. Each endpoint reads and returns the header business item.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Collections.Generic;

using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Barcode.Decoder;
using CylaLia.WMS.API.Attributes.Barcoder;
using System;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Base.CustomQuery;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        /// <summary>
        /// Expects BusinessItems[0] to be the document header, whose first child holds the lines,
        /// and BusinessItems[1] to be the line being created. Each of the first three checks
        /// returns a translated error before anything is generated.
        /// </summary>
        [Route("api/PickReceipts/DoAutomaticCreation")]
        [HttpPut]
        public HttpResponseMessage DoAutomaticCreation(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            int wmsLineNum;
            var conn = Connection;
            var header = items.BusinessItems[0];
            var pickReceiptMainBusinessItem = items.BusinessItems[1];

            if (pickReceiptMainBusinessItem.GetValue<double>("Quantity") <= 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            }
            if (pickReceiptMainBusinessItem.GetValue<double>("NoOfCreate") <= 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("No. Of Create must be greater than zero"));
            }
            if (pickReceiptMainBusinessItem.GetValue<bool>("ShowBinSelection", false) && string.IsNullOrEmpty(pickReceiptMainBusinessItem.GetValue<string>("BinCode")))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Please select a location"));
            }
            wmsLineNum = pickReceiptMainBusinessItem.GetValue<int>("WMSLineNum");
            var itemCode = pickReceiptMainBusinessItem.GetValue<string>("ItemCode");
            var managedType = pickReceiptMainBusinessItem.GetValue<string>("Type");
            var classification = pickReceiptMainBusinessItem.GetValue<string>("Classification");
            var revision = pickReceiptMainBusinessItem.GetValue<string>("Revision");
            var revName = pickReceiptMainBusinessItem.GetValue<string>("RevisionName");
            // The count of numbers to create is read from the item's Header rather than from the
            // item checked above, and is truncated to an int, so 3.7 becomes 3.
            var noOfCreate = (int)pickReceiptMainBusinessItem.Header.GetValue<double>("NoOfCreate");

            // Records on the header how many numbers this call asked for.
            header["NoOfCreated"] = noOfCreate;
            // Only the type "BN" takes the batch generator; every other type takes the serial
            // generator, which receives no revision values.
            if (managedType.Equals("BN"))
            {
                CylaLia.Base.Tools.BatchTools.Generator.Manager.GenerateBatchNumberAutoCreation(conn, LockObject(Request), items, true, ProcessItemForAutomaticCreation, itemCode, noOfCreate, classification, revision, revName);
            }
            else
            {
                CylaLia.Base.Tools.SerialTools.Generator.Manager.GenerateSerialNumberAutoCreation(conn, LockObject(Request), items, true, ProcessItemForAutomaticCreation, itemCode, noOfCreate, classification);
            }
            // Looked up after generation so that its SubLines already include the rows the
            // callback added. The validation below and the loop both depend on this row.
            var existingRow = header.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.Picking,
                                        CheckPointValidationManager.Manager.GetCheckPointPickedType(managedType),
                                        header, null, existingRow, null);

            // The flag is inverted: sub-lines are added to the document only when the header's
            // UpdatePickListLastWorkflow is false or missing.
            bool updatePickListLastWorkflow = !header.GetValue<bool>("UpdatePickListLastWorkflow", false);
            bool setSUAction = !string.IsNullOrEmpty(pickReceiptMainBusinessItem.GetValue<string>("SUAction"));
            // The new rows are taken to be the last noOfCreate sub-lines, so the row must hold at
            // least that many.
            var countOfRows = existingRow.SubLines.Count;

            // Creates an empty pick receipt object and loads the document whose DocEntry is on the
            // existing line, so the handlers below change that stored document.
            IPickReceipt PickReceipt = (IPickReceipt)((IProcessForceCompany)conn.PFCompany).CreatePFObject(ObjectTypes.PickReceipt);
            string pickReceiptDocEntry = existingRow["DocEntry"].ToString();
            ((IUDOBean)PickReceipt).GetByKey(existingRow.GetValue<int>("DocEntry").ToString());
            // Gathers one entry per added number, which UpdatePickReceiptAfterPick receives
            // together after the last row.
            List<SubBusinessItemContainer> batchWorkflows = new List<SubBusinessItemContainer>();
            var sUAction = pickReceiptMainBusinessItem.GetValue<string>("SUAction");

            int pickReceiptLine = 0;

            // With 5 sub-lines and noOfCreate 2, i runs over 3 and 4, which are the two rows just
            // generated.
            for (int i = countOfRows - noOfCreate; i < countOfRows; i++)
            {
                var subRow = existingRow.SubLines[i];
                if (setSUAction)
                {
                    // SU actions are applied per new sub-line by its LineId, even when the
                    // document is not updated.
                    ProcessSUAction(items, existingRow, subRow.Properties.GetValue<int>("LineId"));
                }
                if (updatePickListLastWorkflow)
                {
                    var distNumber = subRow.Properties.GetValue<string>("DistNumber");
                    var quantity = subRow.Properties.GetValue<double>("Quantity");

                    if (managedType.Equals("BN"))
                    {
                        HandleAddingBatchToDocumentAndWorkflow(pickReceiptMainBusinessItem, existingRow, PickReceipt, distNumber, out pickReceiptLine, true);
                    }
                    else
                    {
                        // These serial fields are set on the main item for this sub-line before it
                        // is added. Each iteration overwrites them, so the item keeps the last
                        // row's values.
                        var manufacturingSerialNumber = subRow.Properties.GetValue<string>("MnfSerial");
                        var lotNumber = subRow.Properties.GetValue<string>("LotNumber");
                        pickReceiptMainBusinessItem["MnfSerial"] = manufacturingSerialNumber;
                        pickReceiptMainBusinessItem["LotNumber"] = lotNumber;

                        HandleAddingItemToDocumentAndWorkflow(header, pickReceiptMainBusinessItem, existingRow, PickReceipt, distNumber, out _, out pickReceiptLine, true);
                    }
                    // Uses the sub-line's own number and quantity, not the main item's quantity.
                    var batchWorkflow = new SubBusinessItemContainer
                    {
                        ["ItemCode"] = itemCode,
                        ["DistNumber"] = distNumber,
                        ["ManageType"] = pickReceiptMainBusinessItem.GetValue<string>("Type"),
                        ["Quantity"] = quantity,
                    };
                    batchWorkflows.Add(batchWorkflow);

                    // Work that covers the whole batch of new rows runs once, after the final row
                    // has been added.
                    var isLastRow = i+1 == countOfRows;
                    if (isLastRow)
                    {
                        if (sUAction.Equals("NewSU"))
                        {
                            // For "NewSU", only the first sub-line of the first license plate is
                            // kept, so a plate with 4 sub-lines drops the last 3.
                            var count = pickReceiptMainBusinessItem.LicensePlates[0].Childs[0].Properties[0].SubLines.Count;
                            pickReceiptMainBusinessItem.LicensePlates[0].Childs[0].Properties[0].SubLines.RemoveRange(1, count - 1);
                        }
                        else if (sUAction.Equals("NewSUForEachPick"))
                        {
                            // For "NewSUForEachPick", the plate's first sub-line takes the number
                            // and quantity of the line's first sub-line, which is the oldest one
                            // and not one of those just created.
                            string distNum = existingRow.SubLines[0].Properties["DistNumber"];
                            double quantityL = existingRow.SubLines[0].Properties["Quantity"];
                            pickReceiptMainBusinessItem.LicensePlates[0].Childs[0].Properties[0].SubLines[0].Properties["DistNumber"] = distNum;
                            pickReceiptMainBusinessItem.LicensePlates[0].Childs[0].Properties[0].SubLines[0].Properties["Quantity"] = quantityL;
                        }
                        // Runs once with every collected workflow entry, then prints the labels
                        // for the pick receipt's DocEntry on the requested printer.
                        UpdatePickReceiptAfterPick(header, pickReceiptMainBusinessItem, PickReceipt, existingRow, batchWorkflows);

                        PrinterTools.Manager.PrintLabelsTask(conn, "PickReceiptLine", printerName, int.Parse(pickReceiptDocEntry));
                    }
                }
            }
            // Runs after the loop whether or not any rows were added to the document.
            SetQuantityDisplayedForLineAfterAddingSU(header, pickReceiptMainBusinessItem, existingRow);


            return ResponseTools.GetResponse(header);
        }

        /// <summary>
        /// Also used by DoAutomaticCreation as the generator's callback, so it runs once per
        /// created number with the item's DistNumber set to that number.
        /// </summary>
        [Route("api/PickReceipts/ProcessItemForAutomaticCreation")]
        [HttpPut]
        public HttpResponseMessage ProcessItemForAutomaticCreation(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            var header = items.BusinessItems[0];
            var pickReceiptMainBusinessItem = items.BusinessItems[1];

            var distNumber = pickReceiptMainBusinessItem.GetValue<string>("DistNumber");
            var itemCode = pickReceiptMainBusinessItem.GetValue<string>("ItemCode");

            // Returns null when no header line has the item's WMSLineNum; the later steps receive
            // that value unchanged.
            var existingRow = GetExistingLineFromDocument(items);
            ValidateQuantityAndDistNumber(header, pickReceiptMainBusinessItem);

            CheckRequiredUDFWithPopUpTimerAndSimilarSapTransact(header, pickReceiptMainBusinessItem, existingRow);
            int pickReceiptLine;
            // Adds one entry of the item's Quantity under this DistNumber. The resulting pick
            // receipt line number is not used.
            AddItemToDocument(pickReceiptMainBusinessItem, itemCode, pickReceiptMainBusinessItem.GetValue<double>("Quantity"), existingRow, distNumber,out pickReceiptLine);
            // Marks the number just added as the last entry, allowing the client to delete it.
            header["AllowLastEntryDelete"] = true;
            header["DocumentLastBatch"] = distNumber;
            return ResponseTools.GetResponse(header);
        }

        [HttpPut]
        [Route("api/PFPickReceipts/Scanner/SelectPickReceipt")]
        [SupportedScanningSegments(new[] { "DocNumber" })]
        public HttpResponseMessage ScannerSelectPickReceipt(ScannerPlaceholder scannerData)
        {
            BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            Model.BusinessItem.BusinessItem header = scannerData.BusinessItem;

            barcodeDecoder.Parse(scannerData.ScannerData.RawData);

            // The decoded doc number may not be numeric, so it is parsed before any query is
            // built.
            string docEntry = barcodeDecoder.GetDocNumber();
            bool validDocNumber = int.TryParse(docEntry, out int docNumber);
            // Only pick receipts whose U_Status is not 'C' are matched. Because docNumber is an
            // int, only digits go into the query text.
            string query = "SELECT \"DocEntry\" FROM \"@CT_PF_OPRE\" WHERE \"U_Status\" <> 'C' AND ";
            // The configuration chooses whether the scanned number is compared with DocNum or with
            // DocEntry.
            if (CustomConfiguration.ReadBoolValue("PFPickReceiptScanDocNumBaseDocument"))
                query += $"\"DocNum\" = {docNumber}";
            else
                query += $"\"DocEntry\" = {docNumber}";

            // The query runs only for a numeric scan, and 0 stands for no match, so an unparsable
            // or unknown number leads to the same error.
            int pickReceiptDocEntry = validDocNumber ? conn.ExecuteScalar<int>(query) : 0;

            // A found entry must also pass the configured custom scanner query before the details
            // are loaded for it.
            if (pickReceiptDocEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(pickReceiptDocEntry.ToString(), conn, Request, TransactionWMS.Picking, QueryTypeEnum.PFPickReceiptScannerSelectPickReceipt, header, userFields: header.UserFields))
            {
                header["DocEntry"] = pickReceiptDocEntry;
                return GetPickReceiptDetails(header, pickReceiptDocEntry.ToString());
            }
            return ResponseTools.GetErrorResponse(Translator.Translate("Not valid Pick Receipt number scanned"));
        }


        [HttpPut]
        [Route("api/PFPickReceipts/Scanner/SelectManufacturingOrder")]
        [SupportedScanningSegments(new[] { "DocNumber", "FilterText" })]
        public HttpResponseMessage ScannerSelectManufacturingOrder(ScannerPlaceholder scannerData, bool createNewPick = false)
        {
            BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            Model.BusinessItem.BusinessItem header = scannerData.BusinessItem;

            barcodeDecoder.Parse(scannerData.ScannerData.RawData);

            string docEntry = barcodeDecoder.GetDocNumber();
            string filterText = barcodeDecoder.GetFilterText();
            bool validDocNumber = int.TryParse(docEntry, out int docNumber);
            // Only manufacturing orders whose U_Status is 'RL' or 'ST' are matched, using the same
            // DocNum or DocEntry choice as the pick receipt scan.
            string query = "SELECT \"DocEntry\" FROM \"@CT_PF_OMOR\" WHERE (\"U_Status\" = 'RL' OR \"U_Status\" = 'ST') AND ";
            if (CustomConfiguration.ReadBoolValue("PFPickReceiptScanDocNumBaseDocument"))
                query += $"\"DocNum\" = {docNumber}";
            else
                query += $"\"DocEntry\" = {docNumber}";

            int morDocEntry = validDocNumber ? conn.ExecuteScalar<int>(query) : 0;

            if (morDocEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(morDocEntry.ToString(), conn, Request, TransactionWMS.Picking, QueryTypeEnum.PFPickReceiptScannerSelectMOR, header, userFields: header.UserFields))
            {
                // When creation is blocked by configuration, a valid order is still refused, and
                // that message is not translated.
                if (CustomConfiguration.ReadBoolValue("PFBlockCreationNewPickReceipts"))
                    return ResponseTools.GetErrorResponse("Creation of new Pick Receipts is blocked");
                header["MorDocEntry"] = morDocEntry;

                return AddNewMor(scannerData.BusinessItem, morDocEntry, createNewPick);
            }
            // When no order matches but the barcode carried filter text, the filter is returned on
            // the header with status OK instead of an error.
            if (!string.IsNullOrEmpty(filterText))
            {


                header["FilterText"] = filterText;
                var newResponse = new HttpResponseMessage(HttpStatusCode.OK);
                newResponse.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(header, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                newResponse.StatusCode = System.Net.HttpStatusCode.OK;
                return newResponse;
            }
            return ResponseTools.GetErrorResponse(Translator.Translate("Not valid MOR number scanned"));
        }

        [HttpPut]
        [Route("api/PFPickReceipts/Scanner/DocDetail")]
        [SupportedScanningSegments(new[] { "ItemCode", "BatchNumber", "SerialNumber", "Quantity", "WhsCode", "BinAbs", "ProductionDate", "ExpiryDate", "BestBefore", "SSCC" })]
        public HttpResponseMessage ScannerDocDetail(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "", string printerName = "")
        {
            BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helper = new HelperScanner(barcodeDecoder, Connection);

            string rawData = scannerData.ScannerData.RawDataString;
            barcodeDecoder.Parse(rawData);

            // The header sent with the scan is the document being worked on, and its first child
            // holds the lines that an item scan is matched against.
            Model.BusinessItem.BusinessItem header = scannerData.BusinessItem;
            var conn = Connection;

            // When the barcode has no batch segment, the whole raw data is used as the batch
            // number.
            string batchNumber = barcodeDecoder.GetBatch();
            if (string.IsNullOrEmpty(batchNumber))
                batchNumber = barcodeDecoder.RawData.ToString();
            double qty = barcodeDecoder.GetQuantity();

            // NoContent means that step did not handle the scan, so any other status is returned
            // as it is and the item lookup is skipped.
            var response = SelectByMorDocEntry(header, batchNumber, qty);
            if (response.StatusCode != HttpStatusCode.NoContent)
                return response;


            var itemCode = helper.GetItemCode(rawData);

            if (!string.IsNullOrEmpty(itemCode))
            {
                // Stays -1 when no line has the scanned item code. The lookup below then finds
                // nothing, provided no line uses -1, and the scan ends with "Item not found".
                int wmsLineNum = -1;
                if (string.IsNullOrEmpty(scannerAdditionalInfo))
                {
                    // Item codes are compared without regard to case. One match selects its line,
                    // while several matches return a list of lines to choose from.
                    var rowsForBarcodeItem = header.Childs[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    if (rowsForBarcodeItem.Count() == 1)
                    {
                        wmsLineNum = rowsForBarcodeItem.First().GetValue<int>("WMSLineNum");
                    }
                    else if (rowsForBarcodeItem.Count() > 1)
                    {
                        return ResponseTools.GetOptionsSelectLineItemToEditResponse(rowsForBarcodeItem, Translator);
                    }
                }
                else
                {
                    // A value passed in additional info is taken directly as the WMSLineNum and
                    // must parse as an int.
                    wmsLineNum = int.Parse(scannerAdditionalInfo);
                }

                var selectedRow = header.Childs[0].Properties.FirstOrDefault(p => p.GetValue<int>("WMSLineNum") == wmsLineNum);

                if (selectedRow == null)
                {
                    return ResponseTools.GetErrorResponse("Item not found");
                }

                // The check point transaction comes from the header's TransactionWMS value, cast
                // directly to the enum.
                CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, (TransactionWMS)header["TransactionWMS"],
                                            CheckPointTypeEnum.ByScan, header, null, selectedRow, header.UserFields);

                return ActionDoWithLine(header, selectedRow, barcodeDecoder, scannerData.ScannerData.RawDataString,false, printerName);
            }
            // A barcode with no item code but a numeric doc number is handled as a manufacturing
            // order scan with createNewPick left false.
            if (string.IsNullOrEmpty(itemCode))
            {
                if (Int32.TryParse(barcodeDecoder.GetDocNumber(), out _))
                {
                    return ScannerSelectManufacturingOrder(scannerData);
                }
            }
            return ResponseTools.GetErrorResponse("Invalid barcode");
        }

        /// The pick receipt's line (the first business item's lines) that the second business item works on, by WMSLineNum; null when none.
        private static SubBusinessItemContainer GetExistingLineFromDocument(BusinessItemPlaceholder items) =>
            items.BusinessItems[0].Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == items.BusinessItems[1].GetValue<int>("WMSLineNum"));
    }
}
