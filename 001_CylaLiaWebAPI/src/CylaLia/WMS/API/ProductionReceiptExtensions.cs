using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Items;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.DataContracts;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.DataContracts;
using SAPbobsCOM;

namespace CylaLia.WMS.API
{
    /// A production receipt being built: a goods receipt draft (ODRF/DRF1, batches IBT1, bins OBTL) whose lines base on a production order.
    public static class ProductionReceiptExtensions
    {
        /// A new, not yet stored document of that process.
        public static BusinessItem GetByKey(this BusinessItem doc, ProcessType process)
        {
            doc.Header.Clear();
            doc.Childs = new List<SubBusinessItem> { new SubBusinessItem { Id = "Lines", Name = "Lines" } };
            doc.SetValue("DocEntry", 0);
            doc.SetValue("ProcessType", process.ToString());
            doc.SetValue("Temporary", "tYES");
            return doc;
        }

        /// Loads the receipt draft docEntry into the item: its lines, their batches and bins as sub-lines.
        public static BusinessItem GetByKey(this BusinessItem doc, int docEntry, WMSConnection conn = null)
        {
            conn = conn ?? doc.ConnectionContext;
            Documents draft = conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);
            if (!draft.GetByKey(docEntry) || draft.DocObjectCode != BoObjectTypes.oInventoryGenEntry)
                throw new ArgumentException(string.Format("Production receipt {0} not found", docEntry));
            doc.GetByKey(ProcessType.CMP);
            doc.SetValue("DocEntry", docEntry);
            doc.SetValue("Temporary", "tNO");
            var lines = doc.Childs[0].Properties;
            for (int i = 0; i < draft.Lines.Count; i++)
            {
                var l = draft.Lines;
                l.SetCurrentLine(i);
                var item = conn.ExecuteMultiFieldQuery(@"SELECT T0.""ItemName"", T0.""InvntryUom"", COALESCE(T1.""OnHand"", 0) AS ""OnHand"", T2.""BinActivat""
                    FROM ""OITM"" T0 LEFT JOIN ""OITW"" T1 ON T1.""ItemCode"" = T0.""ItemCode"" AND T1.""WhsCode"" = @p1 LEFT JOIN ""OWHS"" T2 ON T2.""WhsCode"" = @p1
                    WHERE T0.""ItemCode"" = @p0", WMSConnection.Args(l.ItemCode, l.WarehouseCode));
                var line = new SubBusinessItemContainer();
                line.Add("LineId", i); line.Add("ItemCode", l.ItemCode); line.Add("ItemName", item?.GetValue<string>("ItemName"));
                line.Add("ItemDescription", l.ItemDescription); line.Add("WhsCode", l.WarehouseCode); line.Add("ToWhsCode", l.WarehouseCode);
                line.Add("Quantity", l.Quantity); line.Add("OpenQty", l.RemainingOpenQuantity); line.Add("Uom", l.UoMCode);
                line.Add("BaseUom", item?.GetValue<string>("InvntryUom")); line.Add("BaseQty", l.UnitsOfMeasurment); line.Add("UomEntry", l.UoMEntry);
                line.Add("BaseType", l.BaseType); line.Add("BaseEntry", l.BaseEntry); line.Add("BaseLine", l.BaseLine); line.Add("TreeType", (int)l.TreeType);
                line.Add("InWhsQuantity", item?.GetValue<double>("OnHand") ?? 0); line.Add("BinRestriction", item?.GetValue<string>("BinActivat") == "Y");
                line.Add("Message", ""); line.Add("MessageType", MessageType.None.ToString()); line.Add("NewMessage", false); line.Add("Highlighted", false);
                var batches = l.BatchNumbers;
                var bins = l.BinAllocations;
                var binRows = Enumerable.Range(0, bins.Count).Select(j => { bins.SetCurrentLine(j); return (Abs: bins.BinAbsEntry, Qty: bins.Quantity, Batch: bins.SerialAndBatchNumbersBaseLine); }).Where(b => b.Abs > 0).ToList();
                for (int j = 0; j < batches.Count; j++)
                {
                    batches.SetCurrentLine(j);
                    if (string.IsNullOrEmpty(batches.BatchNumber)) continue;
                    var bin = binRows.FirstOrDefault(b => b.Batch == j);
                    line.SubLines.Add(NewSubLine(conn, line, batches.BatchNumber, batches.Quantity, bin.Abs));
                }
                if (line.SubLines.Count == 0)
                    binRows.ForEach(b => line.SubLines.Add(NewSubLine(conn, line, "", b.Qty, b.Abs)));
                lines.Add(line);
            }
            int order = lines.Select(x => x.GetValue<int>("BaseType") == 202 ? x.GetValue<int>("BaseEntry") : 0).FirstOrDefault(x => x > 0);
            doc.SetValue("BaseEntry", order);
            doc.SetValue("ProcessStatus", conn.ExecuteScalar<string>(@"SELECT ""Status"" FROM ""OWOR"" WHERE ""DocEntry"" = @p0", WMSConnection.Args(order)) == "R" ? (int)ProcessStatus.Released : 0);
            return doc;
        }

        /// A sub-line of a line: batch, bin and quantity; each sub-line starts as the head of its batch and bin chains.
        internal static SubBusinessItemContainer NewSubLine(WMSConnection conn, SubBusinessItemContainer line, string distNumber, double quantity, int binAbs)
        {
            int id = line.SubLines.Count;
            string binCode = binAbs > 0 ? conn.ExecuteScalar<string>(@"SELECT ""BinCode"" FROM ""OBIN"" WHERE ""AbsEntry"" = @p0", WMSConnection.Args(binAbs)) : "";
            var sub = new SubBusinessItemContainer();
            sub.Add("LineId", id); sub.Add("WMSLineNum", id); sub.Add("ItemCode", line.GetValue<string>("ItemCode")); sub.Add("DistNumber", distNumber ?? "");
            sub.Add("Quantity", quantity); sub.Add("OpenQty", Math.Max(0, line.GetValue<double>("Quantity") - line.SubLines.Sum(s => s.GetValue<double>("Quantity"))));
            sub.Add("BinAbs", binAbs); sub.Add("BinCode", binCode ?? ""); sub.Add("BatchPath", distNumber ?? ""); sub.Add("BinPath", binCode ?? "");
            sub.Add("RelatedBatchPath", distNumber ?? ""); sub.Add("RelatedBinPath", binCode ?? ""); sub.Add("Highlighted", false);
            return sub;
        }

        /// Stores the document as its goods receipt draft: each line's sub-lines become its batches and bin allocations.
        public static void Save(this BusinessItem doc, WMSConnection conn)
        {
            Documents draft = conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);
            bool exists = doc.DocEntry > 0 && draft.GetByKey(doc.DocEntry);
            if (!exists)
            {
                draft.DocObjectCode = BoObjectTypes.oInventoryGenEntry;
                draft.DocDate = DateTime.Today;
            }
            for (int i = 0; i < doc.Lines.Count; i++)
            {
                var line = doc.Lines[i];
                var l = draft.Lines;
                if (i < l.Count) l.SetCurrentLine(i); else l.Add();
                if (string.IsNullOrEmpty(l.ItemCode))
                {
                    l.ItemCode = line.GetValue<string>("ItemCode");
                    l.WarehouseCode = line.GetValue<string>("WhsCode");
                    l.Quantity = line.GetValue<double>("Quantity");
                    l.BaseType = line.GetValue<int>("BaseType", -1);
                    l.BaseEntry = line.GetValue<int>("BaseEntry");
                    l.BaseLine = line.GetValue<int>("BaseLine", -1);
                }
                Clear(l.BatchNumbers);
                Clear(l.BinAllocations);
                int batch = 0, bin = 0;
                foreach (var sub in line.SubLines)
                {
                    double qty = sub.GetValue<double>("Quantity");
                    string dist = sub.GetValue<string>("DistNumber");
                    if (!string.IsNullOrEmpty(dist))
                    {
                        if (batch++ > 0) l.BatchNumbers.Add();
                        l.BatchNumbers.BatchNumber = dist;
                        l.BatchNumbers.Quantity = qty;
                    }
                    if (sub.GetValue<int>("BinAbs") > 0)
                    {
                        if (bin++ > 0) l.BinAllocations.Add();
                        l.BinAllocations.BinAbsEntry = sub.GetValue<int>("BinAbs");
                        l.BinAllocations.Quantity = qty;
                        if (!string.IsNullOrEmpty(dist)) l.BinAllocations.SerialAndBatchNumbersBaseLine = batch - 1;
                    }
                }
            }
            if ((exists ? draft.Update() : draft.Add()) != 0)
                throw new Exception(conn.Company.GetLastErrorDescription());
            if (!exists)
            {
                doc.SetValue("DocEntry", int.Parse(conn.Company.GetNewObjectKey()));
                doc.SetValue("Temporary", "tNO");
            }
        }

        private static void Clear(Lines rows)
        {
            while (rows.Count > 1)
            {
                rows.SetCurrentLine(rows.Count - 1);
                rows.Delete();
            }
            rows.SetCurrentLine(0);
            rows.Delete();
        }

        /// Fills a new document from the production order orderEntry (the header DocEntry when not given): its product to receive.
        public static void ManageAddData(this BusinessItem doc, WMSConnection conn, int orderEntry = 0)
        {
            if (orderEntry <= 0) orderEntry = doc.GetValue<int>("DocEntry");
            var order = conn.ExecuteMultiFieldQuery(@"SELECT ""ItemCode"", ""Warehouse"", ""PlannedQty"" - COALESCE(""CmpltQty"", 0) AS ""Open"", ""Status"" FROM ""OWOR"" WHERE ""DocEntry"" = @p0", WMSConnection.Args(orderEntry));
            if (order == null || string.IsNullOrEmpty(order.GetValue<string>("ItemCode")))
                throw new ArgumentException(string.Format("Production order {0} not found", orderEntry));
            if (doc.Childs.Count == 0) doc.GetByKey(ProcessType.CMP);
            doc.SetValue("DocEntry", 0);
            doc.SetValue("BaseEntry", orderEntry);
            doc.SetValue("ProcessStatus", order.GetValue<string>("Status") == "R" ? (int)ProcessStatus.Released : 0);
            var line = new SubBusinessItemContainer();
            line.Add("LineId", doc.Lines.Count); line.Add("ItemCode", order.GetValue<string>("ItemCode")); line.Add("WhsCode", order.GetValue<string>("Warehouse"));
            line.Add("ToWhsCode", order.GetValue<string>("Warehouse")); line.Add("Quantity", order.GetValue<double>("Open")); line.Add("BaseType", 202);
            line.Add("BaseEntry", orderEntry); line.Add("BaseLine", -1); line.Add("TreeType", 0);
            doc.Lines.Add(line);
        }

        /// The stored receipt drafts whose header has every given value.
        public static BusinessItem[] GetByQuery(this BusinessItem doc, List<QueryParameter> parameters, WMSConnection conn)
        {
            var entry = parameters.FirstOrDefault(p => p.Name == "DocEntry");
            return conn.ExecuteList(@"SELECT ""DocEntry"" FROM ""ODRF"" WHERE ""ObjType"" = @p0 AND (@p1 = 0 OR ""DocEntry"" = @p1) ORDER BY ""DocEntry""",
                    WMSConnection.Args((int)BoObjectTypes.oInventoryGenEntry, entry == null ? 0 : int.Parse(entry.Value)), out _)
                .Select(r => new BusinessItem(conn).GetByKey(r.GetValue<int>("DocEntry"), conn))
                .Where(d => parameters.All(p => string.Equals(Convert.ToString((object)d.Header[p.Name]), p.Value, StringComparison.InvariantCultureIgnoreCase))).ToArray();
        }

        public static void Set(this BusinessItem doc, Action<BusinessItem> change) => change(doc);

        public static object GetValue(this BusinessItem doc, string name) => doc.Header.GetValueObject(name);

        /// The line lineId as the client shows it.
        public static LineDataContract GetLine(this BusinessItem doc, WMSConnection conn, int lineId)
        {
            var l = doc.Lines.First(x => x.GetValue<int>("LineId") == lineId);
            return new LineDataContract(lineId, l.GetValue<string>("ItemCode"), l.GetValue<string>("WhsCode"), l.GetValue<string>("Uom"), l.GetValue<string>("BaseUom"),
                l.GetValue<decimal>("BaseQty"), l.GetValue<string>("ToWhsCode"), l.GetValue<string>("ItemName"), l.GetValue<decimal>("Quantity"), l.GetValue<string>("BaseType"),
                l.GetValue<string>("UomEntry"), l.GetValue<string>("ItemDescription"), l.GetValue<string>("Message"), l.GetValue<string>("MessageType"), l.GetValue<int>("TreeType"),
                l.GetValue<bool>("NewMessage"), l.SubLines, null, null, l.GetValue<decimal>("InWhsQuantity"));
        }

        /// Sets HasMessage when a line has a message not yet handled.
        public static void ManageHasMessage(this BusinessItem doc)
        {
            doc.Lines.ForEach(l => l.ManageHasMessage());
            doc.SetValue("HasMessage", doc.Lines.Any(l => l.GetValue<bool>("NewMessage")));
        }

        /// The document can be edited while its production order is released.
        public static void ManageIfCanEdit(this BusinessItem doc) => doc.SetValue("CanEdit", doc.GetValue<int>("ProcessStatus") == (int)ProcessStatus.Released);

        /// The document can be received once a sub-line holds a quantity.
        public static void ManageEnableRetriveted(this BusinessItem doc, WMSConnection conn) =>
            doc.SetValue("EnableRetrieved", doc.Lines.Any(l => l.SubLines.Any(s => s.GetValue<double>("Quantity") > 0)));

        /// Keeps the lines of that base document type (-1 any) and from/to warehouse (0 any).
        public static void FilterByInventoryBaseRefAndWarehouse(this BusinessItem doc, WMSConnection conn, int baseType, int fromWH, int toWH) =>
            doc.Lines.RemoveAll(l => (baseType != -1 && l.GetValue<int>("BaseType") != baseType) || (fromWH != 0 && l.GetValue<string>("WhsCode") != fromWH.ToString())
                || (toWH != 0 && l.GetValue<string>("ToWhsCode") != toWH.ToString()));
    }
}
