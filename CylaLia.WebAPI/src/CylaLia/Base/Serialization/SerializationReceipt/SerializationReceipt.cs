/*
 * Reads an add-on document and its batches, checks the header fields and the linked purchase
 * order, then builds one DI receipt with a line, a batch and an optional bin allocation per batch.
 * Adding the receipt, closing the document and marking its serials stored run in one transaction
 * that is rolled back and rethrown on failure. After the commit, each batch's serials are read
 * from the add-on's master data and posted as the receipt's serialization transaction, outside
 * that transaction. Scanner and CheckRequireField fill and check the same header values (WhsCode,
 * BinCode, BinAbs) that SaveReceiptDocument reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Serialization.SerializationVerification;
using CylaLia.Base.Session;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Serialization.SerializationReceipt
{
    /// The receipt of a serialization add-on's document (@CT_SR_OSDO, its internal batches @CT_SR_OSDB, their serials @CT_SR_OSMD) into a
    /// warehouse: a goods receipt PO (20) against the document's purchase order, or a goods receipt (59); the document is then closed
    /// and its serials are stored (status 5) where the batches went.
    public class SerializationReceipt
    {
        public static SerializationReceipt Manager { get; } = new SerializationReceipt();
        private const int StatusStored = 5;

        /// <summary>
        /// Both lookups use the connection registered for the token.
        /// </summary>
        public string GetBaseDocumentTypeForDocument(string token, int docEntry) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>("SELECT \"U_BaseType\" FROM \"@CT_SR_OSDO\" WHERE \"DocEntry\" = @p0", Args(docEntry));

        public string GetDefaultVendorForDocument(string token, int docEntry) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>("SELECT \"U_CardCode\" FROM \"@CT_SR_OSDO\" WHERE \"DocEntry\" = @p0", Args(docEntry));

        public List<string> GetInternalBatches(WMSConnection conn, int docEntry) => Batches(conn, docEntry).Select(b => b.GetValue<string>("DistNumber")).ToList();

        /// <summary>
        /// Columns are aliased so callers read ItemCode, DistNumber and Quantity; ordering by Code
        /// keeps the batches, and therefore the receipt lines, in a stable order.
        /// </summary>
        private static List<SimpleBusinessItem> Batches(WMSConnection conn, int docEntry) =>
            conn.ExecuteList("SELECT \"U_ItemCode\" AS \"ItemCode\", \"U_DistNumber\" AS \"DistNumber\", \"U_Quantity\" AS \"Quantity\" FROM \"@CT_SR_OSDB\" WHERE \"U_BaseEntry\" = @p0 ORDER BY \"Code\"",
                Args(docEntry), out int _);

        /// A scanned bin sets the bin and its warehouse, a scanned warehouse the warehouse without a bin.
        public void Scanner(WMSConnection conn, BarcodeDecoder decoder, ScannerPlaceholder scannerData)
        {
            decoder.Parse(scannerData.ScannerData.RawData);
            // Falls back to the raw scan when the decoder finds no bin or warehouse code.
            var code = decoder.GetBinOrWhsCode() ?? decoder.RawData;
            var item = scannerData.BusinessItem;
            // Bins are tried first, so a code that is both a bin and a warehouse is taken as a
            // bin, and its warehouse replaces any warehouse already set.
            if (conn.IsBin(code))
            {
                int binAbs = conn.BinAbsEntry(code);
                item["WhsCode"] = conn.WhsCodeFromBin(binAbs);
                item["BinCode"] = conn.BinCode(binAbs);
                item["BinAbs"] = binAbs;
            }
            else if (conn.IsWarehouse(code))
            {
                item["WhsCode"] = code;
                // Clears the bin so that a bin scanned earlier does not stay with the new
                // warehouse.
                item["BinCode"] = "";
                item["BinAbs"] = 0;
            }
            else
                throw new Exception(string.Format(conn.Translator().Translate("Incorrect warehouse or bin location '{0}'"), code));
        }

        /// The first missing value of the document, warehouse, vendor (goods receipt PO) or bin (one for all batches, or one per batch when chosen by hand).
        public SerializationVerificationResult CheckRequireField(WMSConnection conn, BusinessItem value, bool manualBinsSelected)
        {
            int docEntry = value.GetValue<int>("DocEntry", 0);
            string whsCode = value.GetValue<string>("WhsCode", "");
            // Checks run in the order document, warehouse, vendor, bin, and only the first gap is
            // reported; BaseDocumentType defaults to 20, so a missing type still requires a
            // vendor.
            string missing = docEntry == 0 ? "Document" : whsCode == "" ? "Warehouse" : value.GetValue<int>("BaseDocumentType", 20) == 20 && value.GetValue<string>("CardCode", "") == "" ? "Vendor" : null;
            // Bins are checked only for bin-enabled warehouses: with manual bins each internal
            // batch needs a positive BinAbs, e.g. batches B1 and B2 with only B1 given a bin
            // report B2; otherwise the header BinCode must be set.
            if (missing == null && conn.BinEnabled(whsCode))
                missing = manualBinsSelected ? GetInternalBatches(conn, docEntry).Where(b => BinForBatch(value, b) <= 0).Select(b => "Bin location for batch " + b).FirstOrDefault()
                    : value.GetValue<string>("BinCode", "") == "" ? "Bin location" : null;
            // A null error means every required field is present.
            return new SerializationVerificationResult(missing == null ? null
                : ResponseTools.GetErrorResponse(string.Format(conn.Translator().Translate("Field '{0}' is required"), conn.Translator().Translate(missing))));
        }

        /// <summary>
        /// Takes BinAbs from the first property of the child whose Id matches the batch number,
        /// ignoring case; a missing child, property or value gives 0.
        /// </summary>
        private static int BinForBatch(BusinessItem value, string batch) =>
            value.Childs.FirstOrDefault(c => string.Equals(c.Id, batch, StringComparison.InvariantCultureIgnoreCase))?.Properties.FirstOrDefault()?.GetValue<int>("BinAbs", 0) ?? 0;

        /// Posts the receipt of the document's batches; a purchase order that doesn't fit (closed, other vendor, item or warehouse) stops it
        /// with that reason unless ignoreQuestion, which receives without the order.
        public void SaveReceiptDocument(WMSConnection conn, WMSSession session, BusinessItem value, bool ignoreQuestion, bool manualBinsSelected)
        {
            var translator = conn.Translator();
            int docEntry = value.GetValue<int>("DocEntry");
            var doc = conn.ExecuteMultiFieldQuery("SELECT \"U_Status\", \"U_BaseEntry\" FROM \"@CT_SR_OSDO\" WHERE \"DocEntry\" = @p0", Args(docEntry));
            // A missing row or CL status stops the receipt before anything is built.
            if (doc.Header.Count == 0 || doc.GetValue<string>("U_Status") == "CL")
                throw new Exception(translator.Translate("Serialization document is closed or does not exist"));
            // Only 59 gives a goods receipt; any other type, including the default 20, builds a
            // goods receipt PO.
            bool goodsReceipt = value.GetValue<int>("BaseDocumentType", 20) == 59;
            string whsCode = value.GetValue<string>("WhsCode"), cardCode = value.GetValue<string>("CardCode", "");
            // A single header bin is resolved for all lines only when the warehouse uses bins and
            // bins are not chosen per batch; otherwise it is 0.
            int headerBin = conn.BinEnabled(whsCode) && !manualBinsSelected ? conn.BinAbsEntry(value.GetValue<string>("BinCode", ""), whsCode) : 0;
            var batches = Batches(conn, docEntry);
            // Order lines are loaded only for a receipt PO whose document has a base entry;
            // otherwise the list is empty and the order checks are skipped.
            var order = goodsReceipt || doc.GetValue<int>("U_BaseEntry", 0) == 0 ? new List<SimpleBusinessItem>()
                : conn.ExecuteList("SELECT T0.\"DocEntry\", T0.\"DocStatus\", T0.\"CardCode\", T1.\"LineNum\", T1.\"ItemCode\", T1.\"WhsCode\" FROM \"OPOR\" T0 INNER JOIN \"POR1\" T1 ON T1.\"DocEntry\" = T0.\"DocEntry\" WHERE T0.\"DocEntry\" = @p0",
                    Args(doc.GetValue<int>("U_BaseEntry")), out int _);
            // Status and vendor come from the first row, since they repeat on each line; the
            // vendor is compared ignoring case, items and warehouses exactly, and the first
            // failing check gives the reason.
            string wrong = order.Count == 0 ? null : order[0].GetValue<string>("DocStatus") != "O" ? "Document is close" : !string.Equals(order[0].GetValue<string>("CardCode"), cardCode, StringComparison.OrdinalIgnoreCase) ? "Wrong CardCode"
                : batches.Any(b => !order.Any(l => l.GetValue<string>("ItemCode") == b.GetValue<string>("ItemCode"))) ? "Wrong ItemCode"
                : batches.Any(b => !order.Any(l => l.GetValue<string>("ItemCode") == b.GetValue<string>("ItemCode") && l.GetValue<string>("WhsCode") == whsCode)) ? "Wrong WhsCode" : null;
            // With ignoreQuestion the reason is kept and the receipt continues, but no line is
            // then linked to the order.
            if (wrong != null && !ignoreQuestion) throw new Exception(wrong);

            // The whole DI document is built before the transaction starts; nothing is written
            // until Add.
            Documents receipt = conn.Company.GetBusinessObject(goodsReceipt ? BoObjectTypes.oInventoryGenEntry : BoObjectTypes.oPurchaseDeliveryNotes);
            if (!goodsReceipt) receipt.CardCode = cardCode;
            if (value.GetValue<int>("Series", 0) > 0) receipt.Series = value.GetValue<int>("Series");
            foreach (var batch in batches)
            {
                // Fields are set on the current line; line.Add at the end of the loop opens the
                // next line for the following batch.
                var line = receipt.Lines;
                line.ItemCode = batch.GetValue<string>("ItemCode");
                line.WarehouseCode = whsCode;
                line.Quantity = batch.GetValue<double>("Quantity");
                // Each batch links to the first order line of its item, so several batches of one
                // item all draw on that single line.
                var orderLine = wrong == null ? order.FirstOrDefault(l => l.GetValue<string>("ItemCode") == line.ItemCode) : null;
                if (orderLine != null)
                {
                    // 22 is the purchase order object type, making the order the line's base
                    // document.
                    line.BaseType = 22;
                    line.BaseEntry = orderLine.GetValue<int>("DocEntry");
                    line.BaseLine = orderLine.GetValue<int>("LineNum");
                }
                line.BatchNumbers.BatchNumber = batch.GetValue<string>("DistNumber");
                // Each line carries exactly one batch with the line's full quantity.
                line.BatchNumbers.Quantity = line.Quantity;
                line.BatchNumbers.Add();
                int binAbs = manualBinsSelected ? BinForBatch(value, batch.GetValue<string>("DistNumber")) : headerBin;
                // The chosen bin is stored on the batch so that the serial update after Add writes
                // the same bin; 0 adds no allocation.
                batch["BinAbs"] = binAbs;
                if (binAbs > 0)
                {
                    line.BinAllocations.BinActionType = BinActionTypeEnum.batToWarehouse;
                    line.BinAllocations.BinAbsEntry = binAbs;
                    line.BinAllocations.Quantity = line.Quantity;
                    line.BinAllocations.SerialAndBatchNumbersBaseLine = 0;
                    line.BinAllocations.Add();
                }
                line.Add();
            }
            // The transaction covers the receipt and both updates, so a failed Add leaves the
            // document open and its serials unchanged.
            conn.StartTransaction();
            try
            {
                // A non-zero result becomes an exception carrying the company's last error text,
                // which leads to the rollback.
                if (receipt.Add() != 0) throw new Exception(conn.Company.GetLastErrorDescription());
                conn.ExecuteNonquery("UPDATE \"@CT_SR_OSDO\" SET \"U_Status\" = 'CL' WHERE \"DocEntry\" = @p0", Args(docEntry));
                // Every serial of the item and batch is marked stored with the warehouse and the
                // bin code, which is empty when the batch has no bin.
                foreach (var batch in batches)
                    conn.ExecuteNonquery("UPDATE \"@CT_SR_OSMD\" SET \"U_LStatus\" = @p0, \"U_WhsCode\" = @p1, \"U_BinCode\" = @p2 WHERE \"U_ItemCode\" = @p3 AND \"U_DistNumber\" = @p4",
                        Args(StatusStored, whsCode, batch.GetValue<int>("BinAbs") > 0 ? conn.BinCode(batch.GetValue<int>("BinAbs")) : "", batch.GetValue<string>("ItemCode"), batch.GetValue<string>("DistNumber")));
                conn.EndTransaction(BoWfTransOpt.wf_Commit);
            }
            catch
            {
                // Rolls back only while a transaction is still open, then rethrows the original
                // error.
                if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                throw;
            }
            // The serials of the received batches, from the add-on's master data, are posted as the receipt's serialization transaction.
            int receiptEntry = int.Parse(conn.Company.GetNewObjectKey());
            var serviceLayer = ServiceLayerConnection.GetSericeLayerConnection(conn, session);
            // One master-data query per batch, by item and batch number; without a session every
            // list is empty and nothing is posted.
            var serials = batches.SelectMany(b => SerializationExtensions.Manager.SerializationDataForItem(serviceLayer, b.GetValue<string>("ItemCode"), "", new Dictionary<string, string> { ["10"] = b.GetValue<string>("DistNumber") }))
                .Select(s => new SimpleBusinessItem { ["ItemCode"] = s.U_ItemCode, ["WhsCode"] = whsCode, ["SerialNumber"] = s.Code }).ToList();
            // The empty BusinessItem adds no lines, so only these serials are posted, numbered
            // from 0, under the receipt's DI object type written as text.
            SerializationExtensions.Manager.PostSerializationData(serviceLayer, new BusinessItem(), serials, receiptEntry, ((int)(goodsReceipt ? BoObjectTypes.oInventoryGenEntry : BoObjectTypes.oPurchaseDeliveryNotes)).ToString(), conn.Company.UserSignature);
        }
    }
}
