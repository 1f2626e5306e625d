/*
 * Web API actions for building and editing a production receipt document held as a BusinessItem:
 * its lines, their sub-lines (batches, bins and quantities), highlight flags and line messages.
 * Most actions follow the same path. They create a BusinessItem on the shared conn, load the
 * document by DocEntry with GetByKey, change a line or its sub-lines, call Save(conn), and answer
 * with LineDataContract objects built from the saved state. Lines are taken with the Lines indexer
 * or by their LineId property, and sub-lines by index, WMSLineNum, DistNumber or BatchPath. Many
 * actions wrap their work in try/catch and return a 500 carrying the exception, while several,
 * such as RemoveSubLine and CompleteProductionReceipt, have no such wrapper.
 */
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Barcode.Decoder.Data;
using CylaLia.Base.Extensions.Items;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.ConnectionManagement;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.DataContracts;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WMS.API;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using WMSModel = CylaLia.WebAPI.Model;
using DataContracts = CylaLia.WebAPI.Model.DataContracts;

namespace CylaLia.WebAPI.Controllers
{
    [WMSModel.TimeActionFilter.TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class SAPProductionReceiptController : BaseController
    {
        /// <summary>
        /// Records one scanned sub-line on a receipt line. It reuses a matching sub-line or adds
        /// one with AddCmpSubLine, refreshes its highlight data and, for a positive quantity, makes
        /// it the head of its batch and bin chains before saving. The answer is the plain string
        /// Success.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddToDocument([FromBody] ProductionReceiptDataContract document)
        {
            // Every exception, including the item-mismatch InvalidDataException thrown below,
            // lands in the catch and goes back as a 500 carrying the exception.
            try
            {
                // Index into line.SubLines of the sub-line being worked on. It is either the
                // LineId of a matching existing sub-line or the value AddCmpSubLine returns for a
                // new one.
                int subLineNum;

                if (document.SubLine == null)
                {
                    BusinessItem itemToPick = new BusinessItem(conn);
                    var sapProductionReceipt = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);
                    var line = sapProductionReceipt.Lines[document.LineId];
                    // In this branch an existing sub-line is matched on its WMSLineNum property.
                    // If none matches, a new sub-line is added to the line.
                    subLineNum = line.SubLines.Exists(subline => subline.Properties["WMSLineNum"] == document.SubLine.LineId) ? line.SubLines.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == document.SubLine.LineId).GetValue<int>("LineId") : line.AddCmpSubLine(conn, document);
                    // Here the highlight data is refreshed only for serialized documents, whereas
                    // the batch branch below refreshes it on every call.
                    if (document.IsSerialized)
                        line.SubLines[subLineNum].ManageHighlitableProperties(conn, document.SubLine);

                    // Only a positive quantity makes the sub-line first parent; zero or a negative
                    // quantity leaves the chains as they were.
                    if (document.SubLine.Quantity > 0)
                    {
                        var tmpSubLine = line.SubLines[subLineNum];
                        // Both calls act on the same sub-line, making it head of the
                        // RelatedBatchPath chain and of the BinCode chain. RemoveSubLine promotes
                        // a replacement on these same two keys when such a head is removed.
                        tmpSubLine.SetAsFirstParent("RelatedBatchPath");
                        tmpSubLine.SetAsFirstParent("BinCode");
                    }

                    // Save runs on itemToPick, the item that loaded the document, after every
                    // sub-line change above is made.
                    itemToPick.Save(conn);
                    return Ok("Success");
                }
                else if (!document.SubLine.ItemCode.Equals(document.ItemCode, StringComparison.InvariantCultureIgnoreCase))
                    throw new InvalidDataException(string.Format(Resources.Dialogs.ItemDoesntMatchDemand, document.SubLine.ItemSearchPhrase, document.ItemCode));
                else
                {
                    // Reached only when the scanned sub-line's ItemCode equals the document's
                    // ItemCode, ignoring case. A mismatch throws InvalidDataException built from
                    // ItemDoesntMatchDemand, the search phrase and the expected code.
                    BusinessItem itemToPick = new BusinessItem(conn);
                    var SAPProductionReceipt = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);
                    var line = SAPProductionReceipt.Lines[document.LineId];
                    // Batch scans are merged by DistNumber, compared with BatchNumberCombined
                    // without case. A second scan of batch B1 finds the sub-line from the first
                    // scan and reuses its LineId instead of adding another sub-line.
                    subLineNum = line.SubLines.Exists(subline => subline.Properties["DistNumber"].Equals(document.SubLine.BatchNumberCombined, StringComparison.InvariantCultureIgnoreCase)) ? line.SubLines.FirstOrDefault(prp => prp.Properties.GetValue<string>("DistNumber").Equals(document.SubLine.BatchNumberCombined, StringComparison.InvariantCultureIgnoreCase)).GetValue<int>("LineId") : line.AddCmpSubLine(conn, document);
                    // Highlight data is refreshed on every call in this branch, whatever
                    // IsSerialized holds.
                    line.SubLines[subLineNum].ManageHighlitableProperties(conn, document.SubLine);
                    if (document.SubLine.Quantity > 0)
                    {
                        var tmpSubLine = line.SubLines[subLineNum];
                        tmpSubLine.SetAsFirstParent("RelatedBatchPath");
                        tmpSubLine.SetAsFirstParent("BinCode");
                    }
                    itemToPick.Save(conn);

                    return Ok("Success");
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Applies a client edit to one line. With a sub-line in the body, that sub-line (found by
        /// WMSLineNum) gets the new Quantity, and only its highlight entries are removed and
        /// rebuilt. Without one, highlight data for the whole line is removed and rebuilt. The
        /// response is the edited line plus every line of the document, re-read after Save.
        /// </summary>
        [HttpPut]
        public IHttpActionResult UpdateLine([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                BusinessItem itemToReceipt = new BusinessItem(conn);
                var sapProductionReceipt = itemToReceipt.GetByKey(document.SAPProductionReceiptDocEntry);
                var line = sapProductionReceipt.Lines[document.LineId];
                if (document.SubLine != null)
                {
                    var subLine = line.SubLines[document.SubLine.WMSLineNum, "WMSLineNum"];
                    subLine.SetValue("Quantity", document.SubLine.Quantity);
                    // Old highlight entries for this WMSLineNum are removed before they are
                    // rebuilt from the updated sub-line. The whole-line branch below and
                    // SetHighlit use the same remove-then-manage order.
                    line.RemoveHighlitable(document.SubLine.WMSLineNum);
                    line.ManageHighlitableProperties(conn, document.SubLine, document.SubLine.WMSLineNum);
                }
                else
                {
                    line.RemoveHighlitable();
                    line.ManageHighlitableProperties(conn);
                }
                itemToReceipt.Save(conn);

                // Every line of the document, not only the edited one, is re-read through GetLine
                // after Save and passed into the response next to this line's own fields.
                List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

                sapProductionReceipt.Lines.ForEach(itm => tempLines.Add(sapProductionReceipt.GetLine(conn, itm.GetValue<int>("LineId"))));

                // The line contract is built from the line's stored properties. MessageType is
                // sent as its enum name string, and Decoders goes along with the sub-lines.
                return Ok(new DataContracts.LineDataContract(line.GetValue<int>("LineId"), line.GetValue<string>("ItemCode"), line.GetValue<string>("WhsCode"),
                    line.GetValue<string>("Uom"), line.GetValue<string>("BaseUom"), line.GetValue<decimal>("BaseQty"),
                    line.GetValue<string>("ToWhsCode"), line.GetValue<string>("ItemName"), line.GetValue<decimal>("Quantity"),
                    line.GetValue<string>("BaseType"), line.GetValue<string>("UomEntry"), line.GetValue<string>("ItemDescription"),
                    line.GetValue<string>("Message"), line.GetValue<MessageType>("MessageType").ToString(), line.GetValue<int>("TreeType"),
                    line.GetValue<bool>("NewMessage"), line.SubLines, Decoders, tempLines, line.GetValue<decimal>("InWhsQuantity")));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Removes every sub-line of one line, saves, and returns that line together with all lines
        /// of the document.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult ClearSubLines([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                BusinessItem itemToPick = new BusinessItem(conn);
                // This GetByKey overload also receives conn, and Save is called on the loaded
                // result pickList rather than on itemToPick.
                var pickList = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry, conn);
                var line = pickList.Lines[document.LineId];
                line.ClearSubLines();

                pickList.Save(conn);

                List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

                pickList.Lines.ForEach(itm => tempLines.Add(pickList.GetLine(conn, itm.GetValue<int>("LineId"))));

                return Ok(new DataContracts.LineDataContract(line.GetValue<int>("LineId"), line.GetValue<string>("ItemCode"), line.GetValue<string>("WhsCode"),
                    line.GetValue<string>("Uom"), line.GetValue<string>("BaseUom"), line.GetValue<decimal>("BaseQty"),
                    line.GetValue<string>("ToWhsCode"), line.GetValue<string>("ItemName"), line.GetValue<decimal>("Quantity"),
                     line.GetValue<string>("BaseType"), line.GetValue<string>("UomEntry"), line.GetValue<string>("ItemDescription"),
                    line.GetValue<string>("Message"), line.GetValue<MessageType>("MessageType").ToString(), line.GetValue<int>("TreeType"),
                    line.GetValue<bool>("NewMessage"), line.SubLines, Decoders, tempLines, line.GetValue<decimal>("InWhsQuantity")));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Deletes one sub-line of a line. With the default subLineId of -1, the sub-line at
        /// position 0 is removed; otherwise it is the one whose WMSLineNum equals subLineId. There
        /// is no try/catch here, so exceptions are left to the Web API pipeline instead of being
        /// wrapped by InternalServerError.
        /// </summary>
        [HttpDelete]
        public IHttpActionResult RemoveSubLine(int sAPProductionReceiptDocEntry, int lineId, int subLineId = -1)
        {
            BusinessItem itemToReceipt = new BusinessItem(conn);
            var pickList = itemToReceipt.GetByKey(sAPProductionReceiptDocEntry, conn);
            var line = pickList.Lines[lineId];
            // Keeps the removed sub-line so that its Quantity and path properties can still be
            // read after it leaves the list.
            SubBusinessItemContainer tempSublines;

            if (subLineId == -1)
            {
                // -1 means no specific sub-line was named, so the first entry is read and then
                // removed.
                tempSublines = line.SubLines[0];
                line.SubLines.RemoveAt(0);
            }
            else
            {
                tempSublines = line.SubLines.FirstOrDefault(itm => itm.Properties.GetValue<int>("WMSLineNum") == subLineId);
                line.SubLines.Remove(tempSublines);
            }

            // A removed sub-line with a positive quantity was the first parent in its batch and
            // bin chains. Its related batch and bin sub-lines, where one is left, are promoted
            // to first parent so those chains keep a head.
            if (tempSublines.Properties.GetValue<decimal>("Quantity") > 0)
            {
                // The replacement batch head is the sub-line whose BatchPath equals the removed
                // sub-line's RelatedBatchPath.
                line.SubLines.FirstOrDefault(sline => sline.Properties["BatchPath"] == tempSublines.Properties.GetValue<string>("RelatedBatchPath"))?.SetAsFirstParent("RelatedBatchPath");
                // The bin chain works the same way: BinPath is matched against the removed
                // sub-line's RelatedBinPath, and the match is promoted on BinCode.
                line.SubLines.FirstOrDefault(sline => sline.Properties["BinPath"] == tempSublines.Properties.GetValue<string>("RelatedBinPath"))?.SetAsFirstParent("BinCode");
            }

            // The Highlighted flag of the line with this LineId, reached through
            // LinesOfBusinessType, is reset on every removal, whatever the removed quantity was.
            itemToReceipt.Set(itm => itm.LinesOfBusinessType.Find(sprp => sprp.Properties["LineId"] == lineId).Highlighted = false);

            itemToReceipt.Save(conn);

            List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

            pickList.Lines.ForEach(itm => tempLines.Add(pickList.GetLine(conn, itm.GetValue<int>("LineId"))));

            return Ok(new DataContracts.LineDataContract(line.GetValue<int>("LineId"), line.GetValue<string>("ItemCode"), line.GetValue<string>("WhsCode"),
                line.GetValue<string>("Uom"), line.GetValue<string>("BaseUom"), line.GetValue<decimal>("BaseQty"),
                line.GetValue<string>("ToWhsCode"), line.GetValue<string>("ItemName"), line.GetValue<decimal>("Quantity"),
               line.GetValue<string>("BaseType"), line.GetValue<string>("UomEntry"), line.GetValue<string>("ItemDescription"),
                line.GetValue<string>("Message"), line.GetValue<MessageType>("MessageType").ToString(), line.GetValue<int>("TreeType"),
                line.GetValue<bool>("NewMessage"), line.SubLines, Decoders, tempLines, line.GetValue<decimal>("InWhsQuantity")));
        }

        /// <summary>
        /// Forwards both arguments unchanged. werehouseCode is an empty string when the query
        /// leaves it out.
        /// </summary>
        [HttpGet]
        public IHttpActionResult DontReceiveAnyItems(int sapProductionReceiptDocEntry, string werehouseCode = "")
        {
            return DontReceiveAnyDims(sapProductionReceiptDocEntry, werehouseCode);
        }

        /// <summary>
        /// Fills sub-lines across the whole document in one step. Each line whose TreeType is not 2
        /// gets PickAllItemToSubLine with the chosen decoder, and all lines are returned after
        /// Save.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult ReceiveAllItems([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                BusinessItem itemToPick = new BusinessItem(conn);
                // Code39Full and Code39Normal are replaced by the Id of the decoder named Default
                // Decoder from the decoder repository; any other decoder type is used as sent.
                if (document.DecoderType == BarcodeTypeEnum.Code39Full || document.DecoderType == BarcodeTypeEnum.Code39Normal)
                    document.DecoderType = new Barcode.Decoder.Data.BarcodeDecoderRepository(ApplicationConfiguration.Manager.DatabaseSettings.DBServerConnectionString, ApplicationConfiguration.Manager.DatabaseSettings.DatabaseOwner).GetDecoders().Find(decoder => decoder.Name == "Default Decoder").Id;

                itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);

                // TreeType is compared as text with the string 2, so a line is skipped only when
                // its stored TreeType reads exactly 2.
                itemToPick.Set(itmPicklist => itmPicklist.Lines.FindAll(itmline => itmline["TreeType"] != 2.ToString()).ForEach(itmline => itmline.PickAllItemToSubLine(itemToPick.ConnectionContext, document.DecoderType)));

                itemToPick.Save(conn);

                List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

                itemToPick.Lines.ForEach(itm => tempLines.Add(itemToPick.GetLine(conn, itm.GetValue<int>("LineId"))));

                return Ok(tempLines);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Picks a whole batch at once. Every line that already has a sub-line with the scanned
        /// DistNumber and ItemCode (both compared without case) gets PickAllItemToSubLine, limited
        /// to that batch and item. Lines without such a sub-line are left alone.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult ReceiveItemsOfTheSameBatch([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                BusinessItem itemToPick = new BusinessItem(conn);
                // Same Code39 decoder substitution as in ReceiveAllItems.
                if (document.DecoderType == BarcodeTypeEnum.Code39Full || document.DecoderType == BarcodeTypeEnum.Code39Normal)
                    document.DecoderType = new Barcode.Decoder.Data.BarcodeDecoderRepository(ApplicationConfiguration.Manager.DatabaseSettings.DBServerConnectionString, ApplicationConfiguration.Manager.DatabaseSettings.DatabaseOwner).GetDecoders().Find(decoder => decoder.Name == "Default Decoder").Id;

                var pickList = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);

                pickList.Lines.FindAll(itm => itm.SubLines.Exists(p => p.Properties["DistNumber"].Equals(document.SubLine.BatchNumberCombined, StringComparison.InvariantCultureIgnoreCase) && p.Properties["ItemCode"].Equals(document.SubLine.ItemCode, StringComparison.InvariantCultureIgnoreCase))).ForEach(itmline => itmline.PickAllItemToSubLine(itemToPick.ConnectionContext, document.DecoderType, document.SubLine.BatchNumberCombined, document.SubLine.ItemCode));

                itemToPick.Save(conn);

                List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

                itemToPick.Lines.ForEach(itm => tempLines.Add(itemToPick.GetLine(conn, itm.GetValue<int>("LineId"))));

                // This reply carries only the requested LineId and ItemCode plus the list of all
                // lines, not the full field set of one line.
                return Ok(new DataContracts.LineDataContract(document.LineId, document.ItemCode, tempLines));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Clears a line's message: Message becomes null, MessageType None and NewMessage false,
        /// then the document is saved. The line is taken with the Lines indexer using LineId from
        /// the body, while the overload below searches by the LineId property from the query.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult ResolveMessage([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                WMSModel.BusinessItem.BusinessItem itemToPick = new WMSModel.BusinessItem.BusinessItem(conn);
                var pickList = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);
                var line = pickList.Lines[document.LineId];
                line.SetValue("Message", null);
                line.SetValue("MessageType", MessageType.None);
                line.SetValue("NewMessage", false);

                itemToPick.Save(conn);

                // The all-lines argument is null here, so the reply holds this line alone.
                return Ok(new DataContracts.LineDataContract(line.GetValue<int>("LineId"), line.GetValue<string>("ItemCode"), line.GetValue<string>("WhsCode"),
                    line.GetValue<string>("Uom"), line.GetValue<string>("BaseUom"), line.GetValue<decimal>("BaseQty"),
                    line.GetValue<string>("ToWhsCode"), line.GetValue<string>("ItemName"), line.GetValue<decimal>("Quantity"),
                     line.GetValue<string>("BaseType"), line.GetValue<string>("UomEntry"), line.GetValue<string>("ItemDescription"),
                    line.GetValue<string>("Message"), line.GetValue<MessageType>("MessageType").ToString(), line.GetValue<int>("TreeType"),
                    line.GetValue<bool>("NewMessage"), line.SubLines, Decoders, null, line.GetValue<decimal>("InWhsQuantity")));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// lineId comes from the query and is matched against each line's LineId property; the body
        /// supplies only the document key.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult ResolveMessage([FromBody] DataContracts.ProductionReceiptDataContract document, int lineId)
        {
            try
            {
                BusinessItem itemToPick = new BusinessItem(conn);
                var pickList = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);
                var line = pickList.Lines.FirstOrDefault(itm => itm.GetValue<int>("LineId") == lineId);
                line.SetValue("Message", null);
                line.SetValue("MessageType", MessageType.None);
                line.SetValue("NewMessage", false);

                itemToPick.Save(conn);

                return Ok(new DataContracts.LineDataContract(line.GetValue<int>("LineId"), line.GetValue<string>("ItemCode"), line.GetValue<string>("WhsCode"),
                    line.GetValue<string>("Uom"), line.GetValue<string>("BaseUom"), line.GetValue<decimal>("BaseQty"),
                    line.GetValue<string>("ToWhsCode"), line.GetValue<string>("ItemName"), line.GetValue<decimal>("Quantity"),
                     line.GetValue<string>("BaseType"), line.GetValue<string>("UomEntry"), line.GetValue<string>("ItemDescription"),
                    line.GetValue<string>("Message"), line.GetValue<MessageType>("MessageType").ToString(), line.GetValue<int>("TreeType"),
                    line.GetValue<bool>("NewMessage"), line.SubLines, Decoders, null, line.GetValue<decimal>("InWhsQuantity")));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Re-runs ManageHasMessage on one line and saves, so the reply shows that line's message
        /// fields as recomputed.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult ReReadMessages([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                BusinessItem itemToReceipt = new BusinessItem(conn);
                var sapProductionReceipt = itemToReceipt.GetByKey(document.SAPProductionReceiptDocEntry);
                var line = sapProductionReceipt.Lines[document.LineId];
                line.ManageHasMessage();

                itemToReceipt.Save(conn);

                return Ok(new DataContracts.LineDataContract(line.GetValue<int>("LineId"), line.GetValue<string>("ItemCode"), line.GetValue<string>("WhsCode"),
                    line.GetValue<string>("Uom"), line.GetValue<string>("BaseUom"), line.GetValue<decimal>("BaseQty"),
                    line.GetValue<string>("ToWhsCode"), line.GetValue<string>("ItemName"), line.GetValue<decimal>("Quantity"),
                    line.GetValue<string>("BaseType"), line.GetValue<string>("UomEntry"), line.GetValue<string>("ItemDescription"),
                    line.GetValue<string>("Message"), line.GetValue<MessageType>("MessageType").ToString(), line.GetValue<int>("TreeType"),
                    line.GetValue<bool>("NewMessage"), line.SubLines, Decoders, null, line.GetValue<decimal>("InWhsQuantity")));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Sets the Quantity of every sub-line on one line to its OpenQty, saves, and returns all
        /// lines. A line with no sub-lines is saved unchanged.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult SetQuantityForAllSublines([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            try
            {
                BusinessItem itemToPick = new BusinessItem(conn);
                var pickList = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);
                var line = pickList.Lines[document.LineId];

                // The value is overwritten, not added: a sub-line with OpenQty 12 and Quantity 5
                // ends with Quantity 12.
                line.SubLines.ForEach(subline => subline.SetValue("Quantity", subline.GetValue<decimal>("OpenQty")));

                itemToPick.Save(conn);

                List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

                itemToPick.Lines.ForEach(itm => tempLines.Add(itemToPick.GetLine(conn, itm.GetValue<int>("LineId"))));

                return Ok(tempLines);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Rebuilds highlight data for every line of the document. Old entries are removed and then
        /// recreated by ManageHighlitableProperties, and a single Save follows the loop.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult SetHighlit([FromBody] DataContracts.ProductionReceiptDataContract document)
        {
            BusinessItem itemToPick = new BusinessItem(conn);
            var pickList = itemToPick.GetByKey(document.SAPProductionReceiptDocEntry);
            pickList.Lines.ForEach(line =>
            {
                line.RemoveHighlitable();
                line.ManageHighlitableProperties(conn);
            });
            itemToPick.Save(conn);

            List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

            itemToPick.Lines.ForEach(itm => tempLines.Add(itemToPick.GetLine(conn, itm.GetValue<int>("LineId"))));

            return Ok(tempLines);
        }

        /// <summary>
        /// Builds a fresh document with DocEntry and SAPDocType taken from the query, lets
        /// ManageAddData fill it, and returns it as is. No Save is made here.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Prepare(int docEntry, int stockTransfer)
        {
            BusinessItem proudctionReceipt = new BusinessItem(conn);
            proudctionReceipt.Set(itm => { itm.SetValue("DocEntry", docEntry); itm.SetValue("SAPDocType", stockTransfer); });
            proudctionReceipt.ManageAddData(conn);
            return Ok(proudctionReceipt);
        }

        /// <summary>
        /// Opens a receipt from a scanned barcode. The decoder engine reads the barcode, its
        /// TransactionNumber field becomes the document key, and the document is filled, flagged
        /// and saved before it is returned.
        /// </summary>
        [HttpGet]
        public IHttpActionResult FromBarcode(string barcode)
        {

            WMSModel.BusinessItem.BusinessItem producitonReceipt = new WMSModel.BusinessItem.BusinessItem(conn);
            // GetByKey receives ProcessType.CMP here rather than a DocEntry; the decoded number is
            // passed later to ManageAddData.
            var pickList = producitonReceipt.GetByKey(ProcessType.CMP);

            Barcode.Decoder.Engine engine = new Barcode.Decoder.Engine(new Barcode.Decoder.Data.BarcodeDecoderRepository(ApplicationConfiguration.Manager.DatabaseSettings.DBServerConnectionString, ApplicationConfiguration.Manager.DatabaseSettings.DatabaseOwner));
            DataContracts.ProductionReceiptDataContract productionReceiptDataContract = new DataContracts.ProductionReceiptDataContract();

            // A null result from Decode skips the branch below and ends in a 500 with
            // StockTransferDataNotFound.
            var stransfer = engine.Decode(barcode);

            // The TransactionNumber value is converted with Convert.ToInt32, which throws on
            // non-numeric text, and nothing in this method catches it.
            if (stransfer != null)
            {
                ///Production Receipt
                int tempProductionReceiptNumber = Convert.ToInt32(stransfer.GetValue(PrefixEnum.TransactionNumber));
                productionReceiptDataContract.Barcode = barcode;
                productionReceiptDataContract.SAPProductionReceiptDocEntry = tempProductionReceiptNumber;

                // Data for the decoded number is loaded first, then message, edit and retrieval
                // flags are computed, and one Save writes them.
                pickList.ManageAddData(conn, tempProductionReceiptNumber);
                pickList.ManageHasMessage();
                pickList.ManageIfCanEdit();
                pickList.ManageEnableRetriveted(conn);
                pickList.Save(conn);

                return Ok(pickList);
            }

            return InternalServerError(new Exception(Resources.Dialogs.StockTransferDataNotFound));
        }

        /// <summary>
        /// Finds non-temporary documents (Temporary = tNO) with this DocEntry, reloads each by its
        /// own DocEntry, computes edit, message and retrieval flags, and returns them. If any has a
        /// ProcessStatus other than Released, an error response with StockTransferNotReleased is
        /// sent instead. An empty query result passes that check and yields an empty list.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetByDocEntry(int DocEntry)
        {
            WMSModel.BusinessItem.BusinessItem[] pickLists = null;

            WMSModel.BusinessItem.BusinessItem producitonReceipt = new WMSModel.BusinessItem.BusinessItem(conn);

            pickLists = producitonReceipt.GetByQuery(new List<QueryParameter>() { new QueryParameter("DocEntry", DocEntry.ToString()), new QueryParameter("Temporary", "tNO") }, conn);

            List<WMSModel.BusinessItem.BusinessItem> producitonReceiptes = new List<WMSModel.BusinessItem.BusinessItem>();
            foreach (var bItem in pickLists)
            {
                var temppl = bItem.GetByKey(bItem.GetValue<int>("DocEntry"));
                temppl.ManageIfCanEdit();
                temppl.ManageHasMessage();
                temppl.ManageEnableRetriveted(conn);
                producitonReceiptes.Add(temppl);
            }

            // ProcessStatus is read untyped and cast to int for the comparison with
            // ProcessStatus.Released.
            if (producitonReceiptes.Exists(pl => (int)pl.GetValue("ProcessStatus") != (int)ProcessStatus.Released))
                return ResponseMessage((System.Net.Http.HttpResponseMessage)Request.CreateErrorResponse(HttpStatusCode.InternalServerError, new Exception(Resources.Dialogs.StockTransferNotReleased)));
            else
                return Ok(producitonReceiptes);
        }

        /// <summary>
        /// Loads one document, computes its edit, message and retrieval flags and saves, then
        /// narrows it by BaseType and the two warehouse arguments before returning it. Save runs
        /// before FilterByInventoryBaseRefAndWarehouse, so nothing the filter changes is part of
        /// that save.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetFilteredByDocEntry(int DocEntry, int BaseType = -1, int fromWH = 0, int toWH = 0)
        {
            WMSModel.BusinessItem.BusinessItem producitonReceipt = new WMSModel.BusinessItem.BusinessItem(conn);

            var pickList = producitonReceipt.GetByKey(DocEntry);

            pickList.ManageIfCanEdit();
            pickList.ManageHasMessage();

            pickList.ManageEnableRetriveted(conn); pickList.Save(conn);

            pickList.FilterByInventoryBaseRefAndWarehouse(conn, BaseType, fromWH, toWH);
            return Ok(pickList);
        }

        /// <summary>
        /// Recomputes message flags for the whole document, saves, and returns one contract per
        /// line.
        /// </summary>
        [HttpGet]
        public IHttpActionResult ReadMessages(int sapProductionReceiptDocEntry)
        {
            BusinessItem itemToReceipt = new BusinessItem(conn);
            var sapProductionReceipt = itemToReceipt.GetByKey(sapProductionReceiptDocEntry);
            sapProductionReceipt.ManageHasMessage();
            itemToReceipt.Save(conn);

            var tmpList = new List<DataContracts.LineDataContract>();

            // This shorter constructor leaves out Decoders and the all-lines list.
            // WarehouseLocationType is Bin when the line's BinRestriction is true and Warehouse
            // otherwise.
            sapProductionReceipt.Lines.ForEach(itm => tmpList.Add(new DataContracts.LineDataContract(itm.GetValue<int>("LineId"), itm.GetValue<string>("ItemCode"), itm.GetValue<string>("WhsCode"),
                    itm.GetValue<string>("Uom"), itm.GetValue<string>("BaseUom"), itm.GetValue<decimal>("BaseQty"),
                    itm.GetValue<string>("ToWhsCode"), itm.GetValue<string>("ItemName"), itm.GetValue<decimal>("Quantity"),
                     itm.GetValue<string>("BaseType"), itm.GetValue<string>("UomEntry"), itm.GetValue<string>("ItemDescription"),
                    itm.GetValue<string>("Message"), itm.GetValue<MessageType>("MessageType").ToString(), itm.GetValue<int>("TreeType"), itm.GetValue<bool>("NewMessage"), itm.SubLines) { WarehouseLocationType = itm.GetValue<bool>("BinRestriction") ? LocationType.Bin : LocationType.Warehouse })); ;

            return Ok(tmpList);
        }

        /// <summary>
        /// Finishes work on one scanned sub-line. It refreshes the sub-line's highlight data and
        /// saves, starts printing and batch-detail generation in the background when a printer is
        /// configured, and replies with a string describing the document and the sub-line.
        /// </summary>
        [HttpPatch]
        public IHttpActionResult CompleteProductionReceipt([FromBody] DataContracts.ProductionReceiptDataContract document, int receiptTransactionType, int sapProductionReceiptDocEntry)
        {
            BusinessItem itemToPick = new BusinessItem(conn);
            var SAPProductionReceipt = itemToPick.GetByKey(sapProductionReceiptDocEntry);
            var line = SAPProductionReceipt.Lines[document.LineId];
            // The sub-line whose WMSLineNum matches the body's SubLine.LineId supplies its own
            // LineId, which is then used as the index into SubLines.
            var subLineNum = line.SubLines.FirstOrDefault(p => p.Properties["WMSLineNum"] == document.SubLine.LineId).Properties.GetValue<int>("LineId");
            line.SubLines[subLineNum].ManageHighlitableProperties(conn, document.SubLine);
            itemToPick.Save(conn);

            // Printing and GenerateAdditionalBatchDetails run only when ReceiptSettings holds a
            // printer name; with a null or empty name, neither runs.
            string printerName = ApplicationConfiguration.Manager.GetSettings<ReceiptSettings>().PrinterName;

            if (!string.IsNullOrEmpty(printerName))
            {
                // The work runs on a separate thread so the reply does not wait for it, and the
                // thread may still be using conn after this method has returned.
                System.Threading.Thread tprint = new System.Threading.Thread(new System.Threading.ThreadStart(delegate () {
                    try
                    {
                        Printer printer = new Printer("SAPProductionReceipt", conn, printerName);
                        // Print errors are logged and swallowed, so GenerateAdditionalBatchDetails
                        // still runs after a failed print.
                        printer.PrintAfterAddDoc(int.Parse(sapProductionReceiptDocEntry.ToString()), "", 1);
                    }
                    catch (Exception ex) { _log.Error(ex, ex.Message); }
                    CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.GenerateAdditionalBatchDetails(conn, sapProductionReceiptDocEntry.ToString(), receiptTransactionType);
                }));
                tprint.Start();
                // Yield only offers the rest of the time slice to another ready thread; it does
                // not wait for printing to finish.
                System.Threading.Thread.Yield();
            }


            // All lines are re-read after Save so that the scanning-mode reply can look up the
            // sub-line by BatchPath.
            List<DataContracts.LineDataContract> tempLines = new List<DataContracts.LineDataContract>();

            itemToPick.Lines.ForEach(itm => tempLines.Add(itemToPick.GetLine(conn, itm.GetValue<int>("LineId"))));

            // The reply is prefix$suffix. A negative DocEntry gives Doc in progress: N, otherwise
            // Receipt Document Number: N. In scanning mode the suffix is the WMSLineNum of the
            // sub-line in tempLines[document.LineId] whose BatchPath matches the body, or the
            // body's SubLine.LineId when none matches. Outside scanning mode, DocEntry 125 gives
            // Receipt Document Number: 125$, since the null argument formats as empty.
            if (document.IsScanningMode)
            {
                return Ok(string.Format("{0}${1}", ((sapProductionReceiptDocEntry < 0) ? "Doc in progress: " + sapProductionReceiptDocEntry.ToString() : "Receipt Document Number: " + sapProductionReceiptDocEntry.ToString()), object.ReferenceEquals(tempLines[document.LineId].SubLines.FirstOrDefault(x => x["BatchPath"] == document.SubLine.BatchPath), null) ? document.SubLine.LineId.ToString() : tempLines[document.LineId].SubLines.FirstOrDefault(x => x["BatchPath"] == document.SubLine.BatchPath).Properties["WMSLineNum"].ToString()));
            }
            else return Ok(string.Format("{0}${1}", ((sapProductionReceiptDocEntry < 0) ? "Doc in progress: " + sapProductionReceiptDocEntry.ToString() : "Receipt Document Number: " + sapProductionReceiptDocEntry.ToString()), null));
        }
    }
}
