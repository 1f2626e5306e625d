/*
 * Resolves a pick-and-pack scan to a batch and returns either an edit of an existing pick-list
 * row, a choice list, a queue-check message or the updated line. The raw scan is decoded against
 * the document and line, and if that yields no batch, a pallet ID or the raw code is matched
 * against child row locations. Once the batch number is validated, matching child rows decide the
 * path. If the client is asked to choose, it calls back with its pick in scannerAdditionalInfo.
 * Otherwise the batch queue is checked and the line is recalculated and sent back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Tools.Documents;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
        private HttpResponseMessage ScanBatchInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder, string scannerValue = "", string scannerAdditionalInfo = "", bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            // Falls back to the controller's Decoder when the caller supplies none.
            var decoder = preferredDecoder == null ? Decoder : preferredDecoder;
            var connection = Connection;

            // The placeholder is read as document at index 0 and line at index 1; later edits go
            // to these same objects.
            var scannerDocument = scannerData.PlaceHolder.BusinessItems[0];
            var scannerLine = scannerData.PlaceHolder.BusinessItems[1];

            var transactionType = BusinessItemTools.GetTransactionWMS(scannerDocument);

            var queryType = connection.IsPFInstalled ? QueryTypeEnum.CustomSugestion : QueryTypeEnum.CustomEdit;

            bool openChildsAutomatically = true;

            var businessItem = new BusinessItemPlaceholder();
            businessItem.BusinessItems.Add(scannerDocument);
            businessItem.BusinessItems.Add(scannerLine);

            // DoAddBatch receives a fresh placeholder wrapping the same two items, not
            // scannerData.PlaceHolder.
            DoAddBatch(businessItem);

            HelperScanner hs = new HelperScanner(decoder, connection);

            // Quantity and bin are reset before decoding, so the Quantity test below sees only
            // what HandleScanBatchItem set.
            scannerLine["Quantity"] = 0;
            scannerLine["BinAbsEntry"] = -1;
            string binCode = string.Empty;

            string result = hs.HandleScanBatchItem(scannerDocument, scannerLine, new string(scannerData.ScannerData.RawData));
            // Any result other than "OK" is raised with that text as the message.
            if (result != "OK")
                throw new Exception(result);

            string batchNumber = scannerLine.Header["DistNumber"];
            IEnumerable<SubBusinessItemContainer> lines;
            if (string.IsNullOrEmpty(batchNumber))
            {
                // With no batch from decoding, the scan is treated as a location: the pallet ID
                // identifier if present, else the whole raw data.
                if (decoder.HasValue(SupportedApplicationIdentifier.PalletID))
                {
                    binCode = decoder.GetValue(SupportedApplicationIdentifier.PalletID);
                }
                else
                {
                    binCode = decoder.RawData;
                }
                if (!string.IsNullOrEmpty(binCode))
                {
                    // Compares Location case-insensitively against the first child collection and
                    // takes the first hit's DistNumber.
                    var row = scannerLine.Childs[0].Properties.Where(bt => bt.GetValue<string>("Location").ToString().Equals(binCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (row != null)
                    {
                        batchNumber = row["DistNumber"];
                    }
                }
            }

            if (string.IsNullOrEmpty(batchNumber)) throw new Exception(Translator.Translate("Invalid barcode"));

            // Fast scan is flagged only when the configuration does not force manual quantity and
            // decoding produced a quantity above zero.
            if (!CustomConfiguration.ReadBoolValue("PickAndPackForceManualQty") && scannerLine["Quantity"] > 0)
                scannerLine["DoFastScan"] = true;

            // Both settings are query fragments built for the table alias "T0".
            scannerLine["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(connection, scannerLine["ItemCode"], "T0");
            scannerLine["StatusBatchForTransaction"] = CylaLia.Base.BatchManager.BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(connection, TransactionWMS.PickAndPack, "T0");

            if (!CylaLia.Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(batchNumber, connection, Request, TransactionWMS.PickAndPack, queryType, scannerDocument, scannerLine, null, scannerLine.UserFields, false))
                throw new Exception(Translator.Translate("Incorrect BatchNumber"));

            lines = null;
            if (string.IsNullOrEmpty(scannerAdditionalInfo))
            {
                // Keeps only rows stored in the database for this batch whose RelQtty is not zero.
                lines = scannerLine.Childs[0].Properties
                        .Where(bt => bt.GetValue<string>("DistNumber").ToString().Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase) && bt["InDb"] && bt["RelQtty"] != 0);

                if (lines.Count() == 0 && !openChildsAutomatically && scannerLine["BinEnabled"])
                {
                    throw new Exception(string.Format(Translator.Translate("Batch '{0}' was not found on the list"), batchNumber));
                }
                // A single match is edited directly with the scanned quantity, skipping any
                // prompt.
                if (lines.Count() == 1)
                {
                    var line = lines.First();
                    return EditPickListsBatch(scannerData.PlaceHolder, line.GetValue<int>("WMSLineNum"), scannerLine["Quantity"]);
                }
                else if (lines.Count() > 1)
                {
                    // Each option's key is the row's WMSLineNum and its label is "batch -
                    // location", e.g. row 3 holding B1 at A-01 gives ("3", "B1 - A-01"). The
                    // chosen key returns as scannerAdditionalInfo.
                    var options = lines.Select(ln => new KeyValuePair<string, string>(string.Format("{0}", ln.Properties["WMSLineNum"]), string.Format("{0} - {1}", ln.Properties["DistNumber"], ln.Properties["Location"])))
                                        .ToList();
                    // Because openChildsAutomatically is true, this holds for either BinEnabled
                    // value, so "AddNewBatch" is offered.
                    if (!scannerLine["BinEnabled"] || openChildsAutomatically && scannerLine["BinEnabled"])
                        options.Add(new KeyValuePair<string, string>("AddNewBatch", "Add new Batch"));

                    options.Add(new KeyValuePair<string, string>("-1", "Cancel"));

                    var info = Translator.Translate("Select one you would like to edit.");
                    return ResponseTools.GetOptionsResponse(info, "scannerAdditionalInfo", options.ToArray());
                }
            }
            else
            {
                // Any reply other than "AddNewBatch" is parsed as an int, which throws on
                // non-numeric text. First throws if no child row has that WMSLineNum.
                if (!scannerAdditionalInfo.Equals("AddNewBatch"))
                {
                    var wmsLineNum = int.Parse(scannerAdditionalInfo);
                    lines = scannerLine.Childs[0].Properties
                        .Where(prp => prp["WMSLineNum"] == wmsLineNum);

                    // Copies the selected row's Quantity into the line header before editing that
                    // row.
                    scannerLine.Header["Quantity"] = lines.First().Properties["Quantity"];

                    return EditPickListsBatch(scannerData.PlaceHolder, lines.First().GetValue<int>("WMSLineNum"), scannerLine["Quantity"]);
                }

            }

            // Reached when no rows match or "AddNewBatch" was chosen. If StatusReturnMessage is
            // set, its prepared message is returned in place of the line.
            var res = CylaLia.Base.BatchManager.BatchManager.Manager.CheckBatchQueue(connection, null, scannerLine, TransactionWMS.PickAndPack, scannerLine["ItemCode"], batchNumber, ignoreQuestion, scannerLine["WhsCode"], "");

            if (res.StatusReturnMessage)
                return res.MessageReturn;

            // Stock quantity is set first, then line quantity, then base values, before the line
            // is serialized.
            SetStockQtyBatchMethod(transactionType, connection, scannerLine, false);
            SetQty(scannerDocument, scannerLine);
            UpdateValuesFromBase(scannerLine);

            response.Content = new ObjectContent<BusinessItem>(scannerLine, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
