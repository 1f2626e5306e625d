using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.DataContracts;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.DataContracts;
using CylaLia.WMS.API;

namespace CylaLia.Base.Extensions.Items
{
    /// The sub-lines (batch, bin, quantity) of a receipt line and their highlight marks.
    public static class SubLineExtensions
    {
        /// Adds the scanned sub-line (batch, bin, quantity) to the line; returns its index.
        public static int AddCmpSubLine(this SubBusinessItemContainer line, WMSConnection conn, ProductionReceiptDataContract document)
        {
            var scan = document.SubLine;
            int binAbs = string.IsNullOrEmpty(scan?.BinCode) ? 0 : conn.ExecuteScalar<int>(@"SELECT ""AbsEntry"" FROM ""OBIN"" WHERE ""BinCode"" = @p0", WMSConnection.Args(scan.BinCode));
            var sub = ProductionReceiptExtensions.NewSubLine(conn, line, scan?.BatchNumberCombined, (double)(scan?.Quantity ?? 0), binAbs);
            line.SubLines.Add(sub);
            return sub.GetValue<int>("LineId");
        }

        /// With a scan: the container (a sub-line) is marked as the one scanned; without: the line is marked when its sub-lines don't add up to its quantity.
        public static void ManageHighlitableProperties(this SubBusinessItemContainer container, WMSConnection conn, SubLineDataContract scan = null)
        {
            if (scan != null)
                container["Highlighted"] = true;
            else
                container["Highlighted"] = container.SubLines.Sum(s => s.GetValue<double>("Quantity")) != container.GetValue<double>("Quantity");
        }

        /// Marks the line's sub-line wmsLineNum as scanned, then the line by its totals.
        public static void ManageHighlitableProperties(this SubBusinessItemContainer line, WMSConnection conn, SubLineDataContract scan, int wmsLineNum)
        {
            line.SubLines.FirstOrDefault(s => s.GetValue<int>("WMSLineNum") == wmsLineNum)?.ManageHighlitableProperties(conn, scan);
            line.ManageHighlitableProperties(conn);
        }

        /// Clears the marks of the line and its sub-lines, or of its sub-line wmsLineNum only.
        public static void RemoveHighlitable(this SubBusinessItemContainer line, int wmsLineNum = -1)
        {
            foreach (var s in line.SubLines.Where(s => wmsLineNum == -1 || s.GetValue<int>("WMSLineNum") == wmsLineNum))
                s["Highlighted"] = false;
            if (wmsLineNum == -1)
                line["Highlighted"] = false;
        }

        /// Makes the sub-line the head of its batch chain ("RelatedBatchPath") or bin chain ("BinCode"): it relates to itself.
        public static void SetAsFirstParent(this SubBusinessItemContainer sub, string chain)
        {
            string path = chain == "BinCode" ? "BinPath" : chain.Replace("Related", "");
            sub["Related" + path] = sub.GetValue<string>(path);
        }

        public static void ClearSubLines(this SubBusinessItemContainer line) => line.SubLines.Clear();

        /// Puts the line's whole remaining quantity on its sub-lines (on its last one of that batch/item when given, else on its last one or a new one).
        public static void PickAllItemToSubLine(this SubBusinessItemContainer line, WMSConnection conn, BarcodeTypeEnum decoderType, string distNumber = null, string itemCode = null)
        {
            double rest = line.GetValue<double>("Quantity") - line.SubLines.Sum(s => s.GetValue<double>("Quantity"));
            if (rest <= 0) return;
            var sub = line.SubLines.LastOrDefault(s => (distNumber == null || string.Equals(s.GetValue<string>("DistNumber"), distNumber, System.StringComparison.InvariantCultureIgnoreCase))
                && (itemCode == null || string.Equals(s.GetValue<string>("ItemCode"), itemCode, System.StringComparison.InvariantCultureIgnoreCase)));
            if (sub == null && distNumber != null) return;
            if (sub == null) line.SubLines.Add(sub = ProductionReceiptExtensions.NewSubLine(conn, line, "", 0, 0));
            sub["Quantity"] = sub.GetValue<double>("Quantity") + rest;
        }

        /// A message not yet handled is new.
        public static void ManageHasMessage(this SubBusinessItemContainer line) =>
            line["NewMessage"] = !string.IsNullOrEmpty(line.GetValue<string>("Message")) && line.GetValue<string>("MessageType") != MessageType.None.ToString();
    }
}
