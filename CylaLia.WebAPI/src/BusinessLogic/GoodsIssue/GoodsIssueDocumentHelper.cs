using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;

namespace CylaLia.WebAPI.BusinessLogic.GoodsIssue
{
    /// Posts the goods issue form (POST api/GI) as an ERP goods issue (OIGE): a line per form line with a quantity, its batches or
    /// serial numbers and bins from the line's sub-containers.
    public static class GoodsIssueDocumentHelper
    {
        public static BusinessItem<BusinessProperty> SaveDocument(BusinessItem<BusinessProperty> form, WMSConnection conn, string objectId = null, string hash = "")
        {
            // The same object id (or, without one, the same form hash) posted again gives back the document already added.
            string key = objectId ?? (string.IsNullOrEmpty(hash) ? null : hash);
            if (key != null)
            {
                // The match is on the U_CT_WMS_ObjId user field, which is set below when a keyed
                // document is added.
                var done = Row(conn, "SELECT \"DocEntry\", \"DocNum\" FROM \"OIGE\" WHERE \"U_CT_WMS_ObjId\" = @key", "key", key);
                if (done != null)
                    return SetKeys(form, done.GetValue<int>("DocEntry"), done.GetValue<int>("DocNum"));
            }

            // oInventoryGenExit is the goods issue business object that is stored in OIGE.
            var doc = (Documents)conn.Company.GetBusinessObject(BoObjectTypes.oInventoryGenExit);
            doc.DocDate = form.GetValue<DateTime?>("DocDate") ?? DateTime.Today;
            doc.Comments = form.GetValue<string>("Comments");
            if (key != null) doc.UserFields.Fields.Item("U_CT_WMS_ObjId").Value = key;
            string headerWhs = form.GetValue<string>("WhsCode");
            bool first = true;
            foreach (var line in form.GetContainers())
            {
                double qty = line.GetValue<double>("Quantity");
                // Quantity wins. SelectedQty is used only when Quantity is zero or negative, and a
                // line with neither is skipped.
                if (qty <= 0) qty = line.GetValue<double>("SelectedQty");
                if (qty <= 0) continue;
                string itemCode = line.GetValue<string>("ItemCode");
                var item = Row(conn, "SELECT \"ManBtchNum\", \"ManSerNum\" FROM \"OITM\" WHERE \"ItemCode\" = @item", "item", itemCode);
                if (item == null) throw new Exception(string.Format("Item {0} not found", itemCode));
                // The Lines collection starts with one empty line, so Add is called only before
                // the second and later lines.
                if (!first) doc.Lines.Add();
                first = false;
                doc.Lines.ItemCode = itemCode;
                doc.Lines.Quantity = qty;
                // A line's own warehouse overrides the header warehouse.
                doc.Lines.WarehouseCode = line.GetValue<string>("WhsCode") ?? headerWhs;
                AddBatchesSerialsAndBins(doc.Lines, line, qty, item.GetValue<string>("ManBtchNum") == "Y", item.GetValue<string>("ManSerNum") == "Y");
            }
            // If no line had a quantity, the document would be added with an empty line, so the
            // request is refused here.
            if (first) throw new Exception("There is no line with a quantity to issue");

            if (doc.Add() != 0)
                throw new Exception(conn.Company.GetLastErrorDescription());
            // GetNewObjectKey returns the new DocEntry as a string.
            int docEntry = int.Parse(conn.Company.GetNewObjectKey());
            return SetKeys(form, docEntry, Row(conn, "SELECT \"DocNum\" FROM \"OIGE\" WHERE \"DocEntry\" = @entry", "entry", docEntry).GetValue<int>("DocNum"));
        }

        private static void AddBatchesSerialsAndBins(Document_Lines lines, BusinessItem<BusinessProperty>.Container line, double qty, bool batches, bool serials)
        {
            // Storage units (SUCode) are not batches: their content is in the line's quantity.
            var subs = line.Containers.Where(s => !s.Header.ContainsKey("SUCode") && (!string.IsNullOrEmpty(s.GetValue<string>("DistNumber")) || s.GetValue<int>("BinAbsEntry") > 0)).ToList();
            int lineBin = line.GetValue<int>("BinAbsEntry");
            // row counts batch or serial rows and bin counts bin rows. Each collection starts with
            // one row, so Add is called only from the second row onward.
            int row = 0, bin = 0;
            foreach (var sub in subs)
            {
                // Each serial number stands for exactly one unit, whatever quantity the sub-line
                // carries.
                double subQty = serials ? 1 : sub.GetValue<double>("Quantity");
                string dist = sub.GetValue<string>("DistNumber");
                if (batches && !string.IsNullOrEmpty(dist))
                {
                    if (row++ > 0) lines.BatchNumbers.Add();
                    lines.BatchNumbers.BatchNumber = dist;
                    lines.BatchNumbers.Quantity = subQty;
                }
                else if (serials && !string.IsNullOrEmpty(dist))
                {
                    if (row++ > 0) lines.SerialNumbers.Add();
                    lines.SerialNumbers.InternalSerialNumber = dist;
                    lines.SerialNumbers.Quantity = 1;
                }
                int subBin = sub.GetValue<int>("BinAbsEntry");
                if (subBin <= 0) subBin = lineBin;
                if (subBin > 0)
                {
                    if (bin++ > 0) lines.BinAllocations.Add();
                    lines.BinAllocations.BinAbsEntry = subBin;
                    lines.BinAllocations.Quantity = subQty;
                    if (row > 0) lines.BinAllocations.SerialAndBatchNumbersBaseLine = row - 1;
                }
            }
            // This is reached only when there are no subs, because any sub already falls back to
            // lineBin above. The whole line quantity then goes to the line's bin.
            if (bin == 0 && lineBin > 0)
            {
                lines.BinAllocations.BinAbsEntry = lineBin;
                lines.BinAllocations.Quantity = qty;
            }
        }

        /// <summary>
        /// The result is the first row, or null when the query returns nothing.
        /// </summary>
        private static SimpleBusinessItem Row(WMSConnection conn, string sql, string name, object value) =>
            conn.ExecuteList(sql, new Dictionary<string, object> { [name] = value }, out _).FirstOrDefault();

        private static BusinessItem<BusinessProperty> SetKeys(BusinessItem<BusinessProperty> form, int docEntry, int docNum)
        {
            form["DocEntry"] = docEntry;
            form["DocNum"] = docNum;
            return form;
        }
    }
}
