/*
 * Handles a scanned batch barcode on a return-PO line. The batch number comes from the decoder or
 * the raw scanner value and is checked by the custom query manager. The scan then either edits an
 * existing batch sub-line, returns a choice among matching sub-lines, or prepares the line for a
 * new batch with its available stock and a starting quantity. BusinessItems[0] acts as the
 * document and [1] as the scanned line, whose first child holds the existing batch sub-lines; the
 * line is changed in place and returned as JSON.
 */
using CylaLia.WebAPI.Tools.Extensions;
using System.Linq;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.BatchManager;
using System.Net;
using System.Net.Http;
using System;
using CylaLia.WebAPI.Controllers;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Base;
using CylaLia.Base.Extensions;

    namespace CylaLia.WebAPI.Controllers
    {
        [TimeActionFilter]
        public partial class ReturnPOController : CylaLia.Base.BaseController
        {
            private HttpResponseMessage ScannnerBatchInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder, string scannerAdditionalInfo = "")
            {
                var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                
                // When no decoder is passed in, the controller's own Decoder is used.
                var decoder = preferredDecoder ?? Decoder;
                var service = this.Connection;
                var transactionDocument = scannerData.PlaceHolder.BusinessItems[0];
                
                var transaction = transactionDocument.GetTransactionWMS();
                var mdtId = service.IsPFInstalled ? QueryTypeEnum.PrintMdt_PF : QueryTypeEnum.PrintMdt;
           
                // This stays empty when neither the decoder's batch identifier nor IsBatchNumber
                // yields a value, and the empty string is then what gets validated and matched.
                string distNumber = "";
                var line = (BusinessItem)(scannerData.PlaceHolder.BusinessItems[1]);
                string itemCode = line["ItemCode"];
                
                decoder.Parse(scannerData.ScannerData.RawData);
                if (decoder.HasValue(SupportedApplicationIdentifier.BattchSerial))
                    distNumber = decoder.GetBatch();
                else if (service.IsBatchNumber(scannerData.ScannerData.ScannerValue))
                    distNumber = scannerData.ScannerData.ScannerValue;
                // This is a deferred query, so Count, First, Sum and the options response below
                // each enumerate it again. Batch numbers are matched ignoring case.
                var batches = line.Childs[0].Properties.Where(bt => bt.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
                line["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(service, itemCode, "T0");
                line["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(service, transaction, "T0");
                // A rejected value stops the workflow with a translated exception before any line
                // fields are filled in.
                if (!CustomQueryManager.Manager.ValidScannerValue(distNumber, service, base.Request, transaction, mdtId,
                        transactionDocument, line,line: null, userFields: line.UserFields))
                    throw new Exception(Translator.Translate("Incorrect BatchNumber"));
                
                int linesCount = batches.Count();
                
                
                // With no additional info, one match that still has open quantity goes straight to
                // editing that sub-line. One match with OpenQuantity 0, or several matches,
                // returns a selection list. Zero matches falls through to adding a new batch.
                if (string.IsNullOrEmpty(scannerAdditionalInfo))
                {
                    var index = false;
                    if (linesCount == 1)
                    {
                        if (batches.First().Properties["OpenQuantity"] == 0)
                            index = true;
                        else
                            return SetEditLineQty(line, batches.First().Properties["LineId"], decoder, scannerData.ScannerData.RawDataString);
                    }

                    // For example, a single match whose OpenQuantity is 0 sets index, so the user
                    // gets a list containing just that line.
                    if (linesCount > 1 | index)
                        return ResponseTools.GetOptionsSelectLineBatchToEditResponse("LineId", batches, Translator);
                }
                else if (!scannerAdditionalInfo.StartsWith("AddNew"))
                {
                    // Any additional info not starting with "AddNew" must be a numeric LineId;
                    // int.Parse throws otherwise.
                    int lineId = int.Parse(scannerAdditionalInfo);
                    return SetEditLineQty(line, lineId, decoder, scannerData.ScannerData.RawDataString);
                }

                //Brak BatchNumber wiec musimy dopisac do lini 
                string cardCode = line["CardCode"];
                string whsCode = line["WhsCode"];
                // A result of 0 sends the code to the warehouse-level quantity below instead of
                // the bin-level one.
                int binLocation = service.BatchSingleBinLocationOnWhs(whsCode, itemCode, distNumber);
                // Quantities already placed on sub-lines with this batch are subtracted from
                // on-hand stock. For example, 10 on hand minus 4 already added gives 6 available.
                double alreadyAddedQuantityToLines = batches.Sum(prp => (double) prp.Properties["Quantity"]);
                var availableBatchQuantity = 0.0;
                // The bin path also fixes the bin on the line and hides bin selection.
                if (line["BinEnabled"] && binLocation != 0)
                {
                    availableBatchQuantity = service.BatchOnHandQuantityForBin(transaction, distNumber, itemCode, binLocation) - alreadyAddedQuantityToLines;
                    line["ShowBinSelection"] = false;
                    line["BinAbsEntry"] = binLocation;
                }
                else
                    availableBatchQuantity = service.BatchOnHandQuantityForWhs(transaction, distNumber, itemCode, whsCode) - alreadyAddedQuantityToLines;
                
                //check if stockQunatity >0 otherwise inform about no enough stock on whs/bin level and end workflow
                
                if (availableBatchQuantity <= 0)
                    throw new Exception(Translator.Translate("Not enough stock quantity"));
                
                // DoAddBatch runs before the batch fields are written onto the line.
                DoAddBatch(line);
                line["DistNumber"] = distNumber;
                line["ShowBatchQueue"] = false;
                
                line["StockQuantity"] = availableBatchQuantity;
                line["PreviousQuantity"] = alreadyAddedQuantityToLines;
                // With the flag set, the full available quantity is proposed. Otherwise the
                // decoded quantity is capped at the available amount: 6 available and 8 scanned
                // gives 6, and no decoded quantity gives 0.
                if (base.CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                {
                    line["Quantity"] = line["StockQuantity"];
                }
                else
                {
                    if (decoder.GetQuantity() > 0)
                        line["Quantity"] = line["StockQuantity"] < decoder.GetQuantity() ? line["StockQuantity"] : decoder.GetQuantity();
                    else
                        line["Quantity"] = 0;
                }
                
                // The updated line goes back with status OK, serialized by the JSON formatter.
                responseMessage.Content = new ObjectContent<BusinessItem>(line
                    , new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return responseMessage;
            }
        }
    }
