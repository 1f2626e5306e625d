using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.ServiceLayer;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Tools.Extensions;
using Newtonsoft.Json;

namespace CylaLia.Base.CatchWeight
{
    /// Catch-weight items: items whose weight is captured per box; the boxes picked for a pick list line are kept in @CT_WMS_CWPB.
    public class CatchWeightManager
    {
        public static CatchWeightManager Manager { get; } = new CatchWeightManager();

        /// The boxes picked for the pick list line and batch/serial number (Header "Quantity" each); empty when none.
        public List<SimpleBusinessItem> GetPickedBoxForPickAndPack(WMSConnection conn, int pickAbsEntry, int pickLineNum, string distNumber)
        {
            return conn.ExecuteList(@"SELECT ""U_BoxCode"" AS ""BoxCode"", ""U_Quantity"" AS ""Quantity"" FROM ""@CT_WMS_CWPB""
                WHERE ""U_PickEntry"" = @p0 AND ""U_PickLine"" = @p1 AND COALESCE(""U_DistNumber"", '') = @p2 ORDER BY ""U_BoxCode""",
                WMSConnection.Args(pickAbsEntry, pickLineNum, distNumber ?? ""), out int count);
        }

        /// The boxes picked (through pick lists) for the sales order line and batch number.
        public List<SimpleBusinessItem> GetPickedBoxForSalesOrder(WMSConnection conn, int docEntry, int lineNum, string distNumber)
        {
            return conn.ExecuteList(@"SELECT b.""U_BoxCode"" AS ""BoxCode"", b.""U_Quantity"" AS ""Quantity"" FROM ""@CT_WMS_CWPB"" b
                INNER JOIN ""PKL1"" p ON p.""AbsEntry"" = b.""U_PickEntry"" AND p.""PickEntry"" = b.""U_PickLine""
                WHERE p.""OrderEntry"" = @p0 AND p.""OrderLine"" = @p1 AND p.""BaseObject"" = 17 AND COALESCE(b.""U_DistNumber"", '') = @p2 ORDER BY b.""U_BoxCode""",
                WMSConnection.Args(docEntry, lineNum, distNumber ?? ""), out int count);
        }

        /// Marks the document lines of catch-weight items ("CatchWeightItem") before the document is added.
        public void SetCatchItems(WMSConnection conn, BusinessItem value)
        {
            foreach (var line in value.Childs.SelectMany(c => c.Properties))
                if (line.Exists("ItemCode"))
                    line["CatchWeightItem"] = conn.IsCatchWeightItem(line.GetValue<string>("ItemCode"));
        }

        /// Catch-weight sub lines without a box count get one box.
        public void SetDefaultVariables(WMSConnection conn, BusinessItem value)
        {
            foreach (var line in value.Childs.SelectMany(c => c.Properties).Where(l => l.GetValue("CatchWeightItem", false)))
                foreach (var sub in line.SubLines.Where(s => s.GetValue("QuantityCatchWeight", 0d) == 0d))
                    sub["QuantityCatchWeight"] = 1d;
        }

        /// Fills a batch workflow object for a catch-weight item: its catch-weight UoM and one box to start with.
        public void PrepareWorkflowObject(WMSConnection conn, Dictionary<string, object> values, string itemCode)
        {
            bool catchWeight = conn.IsCatchWeightItem(itemCode);
            values["CatchWeightItem"] = catchWeight;
            if (!catchWeight)
                return;
            values["UoMCatchWeight"] = conn.GetCatchWeightInventoryUoM(itemCode);
            values["QuantityCatchWeight"] = 1;
        }

        /// A received catch-weight box: a new sub line (and its bin allocation) for each scan, and its label.
        public void AddSubLineReceiptTransaction(WMSConnection conn, BusinessItem header, BusinessItem item, SubBusinessItemContainer line,
            Func<WMSConnection, BusinessItem, BusinessItem, SubBusinessItemContainer, SubBusinessItemContainer> addNewSubLine, string printerName, Translator translator)
        {
            var subLine = addNewSubLine(conn, header, item, line);
            line.SubLines.Add(subLine);
            int binAbsEntry = subLine.GetValue("BinAbs", 0);
            if (binAbsEntry > 0)
                line.BinAllocations.Add(new Dictionary<string, object> { { "BinAbsEntry", binAbsEntry }, { "BinCode", item.GetValue<string>("BinCode") },
                    { "Quantity", subLine.GetValue<double>("Quantity") }, { "LineId", subLine.GetValue<int>("LineId") } });
            if (!string.IsNullOrEmpty(printerName))
                PrintingCatchWeightLabel(conn, item.GetValue("ObjType", ""), printerName, item.GetValue<string>("ItemCode"), subLine.GetValue<double>("Quantity"),
                    subLine.GetValue("QuantityCatchWeight", 1d), subLine.GetValue<string>("DistNumber"), item.GetValue("CardCode", ""));
        }

        /// Prints the label of a catch-weight box (weight = quantity, boxes = quantityCW) on the label server.
        public void PrintingCatchWeightLabel(WMSConnection conn, string documentType, string printerName, string itemCode, double quantity, double quantityCW,
            string distNumber, object cardCode = null, BusinessProperties udfs = null)
        {
            new Printer(documentType, conn, printerName).PrintingItemLabel(itemCode, quantityCW, distNumber, "", DateTime.Today, DateTime.Today, quantity,
                conn.GetCatchWeightInventoryUoM(itemCode), Convert.ToString(cardCode));
        }

        /// Writes the catch weights of the document just added (or, for pick lists "156", the picked boxes).
        public CatchWeightDocumentExecuter GetCatchWeightDocumentExecuter(WMSConnection conn, BusinessItem value, string objType) =>
            new CatchWeightDocumentExecuter(conn, value, objType);

        /// Posts the weighed boxes of a serialized catch-weight line to the serialization add-on as that document line's catch weights
        /// (no Service Layer session, i.e. no add-on: nothing to post).
        public void SerializeCatchWeightsForTransactionLine(int userId, SubBusinessItemContainer line, int docEntry, int objType, ServiceLayerConnection sl)
        {
            if (sl == null || !line.GetValue("CatchWeightItem", false) || line.SubLines.Count == 0)
                return;
            var body = JsonConvert.SerializeObject(new { U_DocEntry = docEntry, U_ObjType = objType.ToString(), U_LineNum = line.GetValue("LineNum", line.GetValue("WMSLineNum", 0)),
                U_ItemCode = line.GetValue<string>("ItemCode"), U_UserSign = userId, Lines = line.SubLines.Select(s => new { U_DistNumber = s.GetValue("DistNumber", ""),
                U_Quantity = s.GetValue<double>("Quantity"), U_QuantityCW = s.GetValue("QuantityCatchWeight", 1d) }) });
            SerializationExtensions.Send(sl, new HttpRequestMessage(HttpMethod.Post, "SerializationCatchWeights") { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
