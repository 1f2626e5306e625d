using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A48's AddToDocument: a scanned batch/bin/quantity becomes a sub-line of the production receipt being built (a goods receipt draft).</summary>
    public class A48ProductionReceiptAddToDocumentTests
    {
        public A48ProductionReceiptAddToDocumentTests() => TestDatabase.EnsureCreated();

        [Fact]
        public void A48_AddToDocumentPutsTheScannedBatchAndBinOnTheReceiptLine()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GI48', 'Receipts', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (94801, 'GI48-B1', 'GI48') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI48-FG', 'Finished good', 'Y') ON CONFLICT DO NOTHING;
                DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 94801; DELETE FROM ""ODRF"" WHERE ""DocEntry"" = 94801; DELETE FROM ""DRF1"" WHERE ""DocEntry"" = 94801;
                DELETE FROM ""IBT1"" WHERE ""DocEntry"" = 94801 AND ""BaseType"" = 112; DELETE FROM ""OBTL"" WHERE ""DocEntry"" = 94801 AND ""BaseType"" = 112;
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""Status"", ""Warehouse"") VALUES (94801, 94801, 'GI48-FG', 10, 'R', 'GI48');
                INSERT INTO ""ODRF"" (""DocEntry"", ""DocNum"", ""ObjType"") VALUES (94801, 94801, 59);
                INSERT INTO ""DRF1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""WhsCode"", ""BaseType"", ""BaseEntry"", ""BaseLine"")
                    VALUES (94801, 0, 'GI48-FG', 10, 10, 'GI48', 202, 94801, -1);");
            string Body(string item, string batch) => "{\"SAPProductionReceiptDocEntry\":94801,\"LineId\":0,\"ItemCode\":\"GI48-FG\",\"SubLine\":{\"ItemCode\":\"" + item +
                "\",\"ItemSearchPhrase\":\"" + item + "\",\"BatchNumberCombined\":\"" + batch + "\",\"BinCode\":\"GI48-B1\",\"Quantity\":4}}";
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                HttpResponseMessage Post(string body) => client.PostAsync("api/SAPProductionReceipt/AddToDocument", new StringContent(body, Encoding.UTF8, "application/json")).Result;

                Assert.Equal(HttpStatusCode.OK, Post(Body("GI48-FG", "GI48-LOT1")).StatusCode);
                // A second scan of the same batch (any case) reuses its sub-line instead of adding another.
                Assert.Equal(HttpStatusCode.OK, Post(Body("gi48-fg", "gi48-lot1")).StatusCode);
                Assert.Equal("GI48-LOT1|4.000000|94801|1", TestDatabase.Scalar(@"SELECT string_agg(T0.""BatchNum"" || '|' || T0.""Quantity"" || '|' || T1.""BinAbs"", ',') || '|' || COUNT(*)
                    FROM ""IBT1"" T0 JOIN ""OBTL"" T1 ON T1.""DocEntry"" = T0.""DocEntry"" AND T1.""BaseType"" = 112 AND T1.""SnBLine"" = T0.""LogInstanc""
                    WHERE T0.""DocEntry"" = 94801 AND T0.""BaseType"" = 112"));

                // The code's own refusal (ItemDoesntMatchDemand, answered as a 500 without details): another item's batch is not added.
                Assert.Equal(HttpStatusCode.InternalServerError, Post(Body("GI48-OTHER", "GI48-LOT2")).StatusCode);
                Assert.Equal(1L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""IBT1"" WHERE ""DocEntry"" = 94801 AND ""BaseType"" = 112"));
            }
        }
    }
}
