/*
 * Two tests drive the receipt-pallet put-away API over HTTP against a seeded test database. Each
 * test registers a client through ServiceHost and inserts a warehouse, bins, items, stock, a
 * storage unit sitting in its receipt bin, and an open receipt record in @CT_WMS_OIRG/IRG1 that
 * points at that unit. It then calls the routes and checks both the JSON answers and rows read
 * back with TestDatabase.Scalar. The first test follows one pallet from listing, through matching
 * and a test run that must move nothing, to the posting and a refused second posting. The second
 * test posts a partial put-away and then the rest, and checks where the pallet record sits after
 * each.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A11: the put-away of a storage unit a goods receipt PO received (api/warehouses/putaway_receiptpallet).</summary>
    public class A11ReceiptPalletPutAwayTests
    {
        [Fact]
        public void ReceiptPalletIsListedItsPutAwaysMatchedAndPostedOnceAsAStockTransfer()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
            // The number 911101 serves as the receipt bin, the batch, the unit's DocEntry and the
            // receipt record's code and target. The route id 911101 used below therefore matches
            // each of them. The receipt line names only A11-I1, yet both unit lines, including
            // batch item A11-B1 with lot A11-LOT, are expected back as put-aways.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"", ""U_CardCode"") VALUES ('A11R', 'A11 receipt', 'Y', 'A11-S');
                INSERT INTO ""OCRD"" (""CardCode"", ""CardName"", ""CardType"") VALUES ('A11-S', 'A11 supplier', 'S');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (911101, 'A11R-REC', 'A11R'), (911102, 'A11R-01', 'A11R');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A11-I1', 'A11 item', 'N'), ('A11-B1', 'A11 batch item', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A11-I1', 'A11R', 5), ('A11-B1', 'A11R', 3);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A11-I1', 911101, 'A11R', 5), ('A11-B1', 911101, 'A11R', 3);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (911101, 'A11-B1', 1, 'A11-LOT');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('A11-B1', 1, 'A11R', 911101, 3);
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A11-B1', 911101, 911101, 'A11R', 3);
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_BinCode"") VALUES ('A11-SU', 911101, 'A11-SU', 'O', 'A11R', 911101, 'A11R-REC');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                    ('A11-SU', 1, 'A11-I1', 5, 'IT', 'N', ''), ('A11-SU', 2, 'A11-B1', 3, 'IT', 'B', 'A11-LOT');
                INSERT INTO ""@CT_WMS_OIRG"" (""Code"", ""U_TrgDocEnt"", ""U_TrgDocType"", ""U_Status"") VALUES ('911101', 911101, 20, 'O');
                INSERT INTO ""@CT_WMS_IRG1"" (""Code"", ""LineId"", ""U_LplCode"", ""U_ItemCode"", ""U_Quantity"", ""U_WhsCode"", ""U_BinAbs"") VALUES ('911101', 1, 'A11-SU', 'A11-I1', 5, 'A11R', 911101);");
            // Every call here sends a JSON body, by default one that targets bin 911102, and fails
            // the test unless the status matches (200 if not given). An empty answer body gives
            // null instead of a parse error.
            JToken Send(HttpMethod method, string route, string json = "{\"ToBinAbs\":911102}", HttpStatusCode status = HttpStatusCode.OK)
            {
                var response = client.SendAsync(new HttpRequestMessage(method, route) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).Result;
                Assert.Equal(status, response.StatusCode);
                var text = response.Content?.ReadAsStringAsync().Result ?? "";
                return text.Length > 0 ? JToken.Parse(text) : null;
            }
            const string route = "api/warehouses/putaway_receiptpallet";
            // Only the open unit A11-SU sits in a receipt bin of A11R, so the listing holds
            // exactly that code.
            Assert.Equal(new[] { "A11-SU" }, Send(HttpMethod.Get, route + "?WhsCode=A11R")["List"].Select(p => (string)p["SUCode"]));

            var putaways = Send(HttpMethod.Get, route + "/911101");
            // With no lines in the model, each unit line becomes one put-away of its full quantity
            // to the requested bin: 5 of A11-I1 and 3 of A11-B1, in unit line order.
            Assert.Equal(new[] { "A11-I1:5:911102", "A11-B1:3:911102" }, putaways.Select(p => $"{p["ItemCode"]}:{p["Quantity"]}:{p["ToBinAbs"]}"));
            // Only the line a model line names, with its quantity.
            var one = Send(HttpMethod.Get, route + "/911101", "{\"ToBinAbs\":911102,\"Lines\":[{\"LineId\":2,\"Quantity\":1}]}");
            // LineId 2 is the unit's second content row, A11-B1, so the single result is 1 of its
            // 3.
            Assert.Equal("A11-B1:1", $"{one.Single()["ItemCode"]}:{one.Single()["Quantity"]}");

            // A test run posts and rolls back: it would go through, nothing moved.
            Assert.True((bool)Send(HttpMethod.Get, route + "/911101/Transaction?doTest=true")["Succeeded"]);
            // The count takes only positive quantities, so a zero row left in 911102 would still
            // pass.
            Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""OIBQ"" WHERE ""BinAbs"" = 911102 AND ""OnHandQty"" > 0"));

            // The default body posts the whole pallet to 911102, and the answer's DocEntry is then
            // looked up in the stock transfer lines (WTR1).
            var posted = Send(HttpMethod.Post, route + "/911101/Document/InventoryIn/Transaction", status: HttpStatusCode.Created);
            Assert.Equal(5m, TestDatabase.Scalar($@"SELECT ""Quantity"" FROM ""WTR1"" WHERE ""DocEntry"" = {(int)posted["DocEntry"]} AND ""ItemCode"" = 'A11-I1'"));
            // The batch quantity per bin (OBBQ) must follow as well: all 3 of lot A11-LOT now sit
            // in 911102.
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""OnHandQty"" FROM ""OBBQ"" WHERE ""SnBMDAbs"" = 911101 AND ""BinAbs"" = 911102"));
            // The unit record itself moves to the target bin, which is why it drops out of the
            // receipt listing afterwards.
            Assert.Equal(911102, TestDatabase.Scalar(@"SELECT ""U_BinAbs"" FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'A11-SU'"));
            // Put away, the pallet is no receipt pallet any more: a second posting has nothing to post.
            Assert.Empty(Send(HttpMethod.Get, route + "?WhsCode=A11R")["List"]);
            // The refused second posting is answered with status 500, not 400 or 404.
            Send(HttpMethod.Post, route + "/911101/Document/InventoryIn/Transaction", status: HttpStatusCode.InternalServerError);
            // The bins of a warehouse; an unknown warehouse is not found.
            Assert.Equal(2, Send(HttpMethod.Get, "api/warehouses/A11R/binlocations")["List"].Count());
            // Two bins are expected because the seed gives A11R exactly two OBIN rows, and the
            // unknown warehouse yields 404.
            Send(HttpMethod.Get, "api/warehouses/A11-NONE/binlocations", status: HttpStatusCode.NotFound);
            // A warehouse bound to a supplier.
            Assert.Equal("A11R", (string)Send(HttpMethod.Get, "api/warehouses/businesspartner_type=Supplier/A11R")["WhsCode"]);
        }

        /// <summary>
        /// The seed ties A11R to supplier A11-S through U_CardCode, with A11-S of CardType 'S', so
        /// the supplier-bound warehouse lookup finds it.
        /// </summary>
        [Fact]
        public void APartialPutAwayLeavesThePalletWhereItsRemainingStockIs()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
            // This fixture has one plain item, 6 in the receipt bin 911111, and one unit line of
            // 6, so quantities left behind are easy to trace.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A11P', 'A11 partial', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (911111, 'A11P-REC', 'A11P'), (911112, 'A11P-01', 'A11P');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A11-I2', 'A11 item 2', 'N');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A11-I2', 'A11P', 6);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A11-I2', 911111, 'A11P', 6);
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_BinCode"") VALUES ('A11-SU2', 911111, 'A11-SU2', 'O', 'A11P', 911111, 'A11P-REC');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES ('A11-SU2', 1, 'A11-I2', 6, 'IT', 'N', '');
                INSERT INTO ""@CT_WMS_OIRG"" (""Code"", ""U_TrgDocEnt"", ""U_TrgDocType"", ""U_Status"") VALUES ('911111', 911111, 20, 'O');
                INSERT INTO ""@CT_WMS_IRG1"" (""Code"", ""LineId"", ""U_LplCode"", ""U_ItemCode"", ""U_Quantity"", ""U_WhsCode"", ""U_BinAbs"") VALUES ('911111', 1, 'A11-SU2', 'A11-I2', 6, 'A11P', 911111);");
            HttpResponseMessage PutAway(string model) => client.PostAsync("api/warehouses/putaway_receiptpallet/911111/Document/InventoryIn/Transaction",
                new StringContent(model, Encoding.UTF8, "application/json")).Result;
            // The bin and the line quantity are joined into one string. With the LEFT JOIN, a unit
            // without lines gives null, because || with NULL is NULL in PostgreSQL. The numeric
            // quantity prints with its scale, as in 4.000000.
            string Pallet() => (string)TestDatabase.Scalar(@"SELECT T0.""U_BinAbs"" || '|' || T1.""U_Quantity"" FROM ""@CT_WMS_OSTU"" T0 LEFT JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""Code"" = 'A11-SU2'");

            // 2 of 6 put away: the pallet stays in its bin with the 4 left, and is still to be put away.
            Assert.Equal(HttpStatusCode.Created, PutAway("{\"ToBinAbs\":911112,\"Lines\":[{\"LineId\":1,\"Quantity\":2}]}").StatusCode);
            Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""OnHandQty"" FROM ""OIBQ"" WHERE ""ItemCode"" = 'A11-I2' AND ""BinAbs"" = 911112"));
            // 6 less the 2 put away leaves 4 on the unit line, and the unit stays in bin 911111.
            Assert.Equal("911111|4.000000", Pallet());
            // Read raw rather than through a status check: the unit with stock left must still be
            // listed.
            var listed = JToken.Parse(client.GetAsync("api/warehouses/putaway_receiptpallet?WhsCode=A11P").Result.Content.ReadAsStringAsync().Result)["List"];
            Assert.Equal(new[] { "A11-SU2" }, listed.Select(p => (string)p["SUCode"]));

            // The rest put away: the pallet moves with it.
            Assert.Equal(HttpStatusCode.Created, PutAway("{\"ToBinAbs\":911112}").StatusCode);
            // After the rest is moved, only the unit's bin changes, to 911112; its line still
            // reads 4.
            Assert.Equal("911112|4.000000", Pallet());
        }
    }
}
