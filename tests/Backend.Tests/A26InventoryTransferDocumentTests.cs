/*
 * Three tests post to the inventory transfer routes and check the ERP tables OWTR, WTR1 and OITW.
 * Transfer builds the request JSON, Post sends it with a freshly registered client, and OnHand
 * reads a warehouse's stock. Each test stocks its own item through InventoryTransferTests.Stock
 * before posting.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Job A26: the inventory transfer document API (Documents/InventoryTransfer/*) posts an ERP stock transfer.</summary>
    public class A26InventoryTransferDocumentTests
    {
        /// <summary>
        /// The header Warehouse is the target and the line and detail Warehouse the source. The
        /// quantity sits in the single detail, which carries an empty DistNumber unless a caller
        /// strips it. Braces are doubled to survive interpolation.
        /// </summary>
        private static string Transfer(string item, string from, string to, double qty, bool interactive = true) => $@"{{""Interactive"":{(interactive ? "true" : "false")},""DocumentDate"":""2026-12-13T00:00:00"",""Warehouse"":""{to}"",
            ""Lines"":[{{""ItemCode"":""{item}"",""Warehouse"":""{from}"",""Uom"":""pcs"",""ManagedBy"":""Bin"",""Uoms"":[{{""UomCode"":""pcs""}}],
            ""Details"":[{{""ItemCode"":""{item}"",""Warehouse"":""{from}"",""Uom"":""pcs"",""FromUoM"":""pcs"",""Quantity"":{qty},""DistNumber"":""""}}]}}]}}";

        private static HttpResponseMessage Post(string route, string json)
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        private static double OnHand(string item, string whs) => Convert.ToDouble(TestDatabase.Scalar($@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = '{item}' AND ""WhsCode"" = '{whs}'"));

        [Fact]
        public void CreateInventoryTransferPostsANonInteractiveStockTransferAndMovesTheStock()
        {
            InventoryTransferTests.Stock("A26-I1", "A26-A", "A26-B", 10);
            // A detail without a DistNumber adds no line: the ERP refuses a transfer without lines, and nothing is written.
            var last = TestDatabase.Scalar(@"SELECT MAX(""DocEntry"") FROM ""OWTR""");
            // Removing the DistNumber key from the detail is what makes this request refused.
            var refused = Post("Documents/InventoryTransfer/CreateInventoryTransfer", Transfer("A26-I1", "A26-A", "A26-B", 4, false).Replace(@",""DistNumber"":""""", ""));
            Assert.Contains("Document must contain at least one line", refused.Content.ReadAsStringAsync().Result);
            // An unchanged highest OWTR DocEntry shows that no transfer header was written.
            Assert.Equal(last, TestDatabase.Scalar(@"SELECT MAX(""DocEntry"") FROM ""OWTR"""));
            var r = Post("Documents/InventoryTransfer/CreateInventoryTransfer", Transfer("A26-I1", "A26-A", "A26-B", 4, false));
            var message = r.Content.ReadAsStringAsync().Result;
            Assert.True(r.StatusCode == HttpStatusCode.OK, message);
            Assert.Contains("Inventory transfer created - ", message);
            // The new transfer is the highest DocEntry among WTR1 lines of this item. The answer
            // is a JSON string, so it ends with that number and a closing quote.
            var docEntry = Convert.ToInt32(TestDatabase.Scalar(@"SELECT MAX(""DocEntry"") FROM ""WTR1"" WHERE ""ItemCode"" = 'A26-I1'"));
            Assert.EndsWith(" - " + docEntry + "\"", message);
            // Casting to int makes the quantity read 4 rather than a scaled decimal.
            Assert.Equal("A26-A|A26-B|4", (string)TestDatabase.Scalar($@"SELECT ""FromWhsCod"" || '|' || ""WhsCode"" || '|' || CAST(""Quantity"" AS int) FROM ""WTR1"" WHERE ""DocEntry"" = {docEntry}"));
            // A non-interactive transfer is posted today, approved by the default approver (none configured).
            Assert.Equal("A26-B|DEFAULTAPPROVER|true", TestDatabase.Scalar($@"SELECT ""ToWhsCode"" || '|' || ""JrnlMemo"" || '|' || CAST(""DocDate"" = CURRENT_DATE AS text) FROM ""OWTR"" WHERE ""DocEntry"" = {docEntry}"));
            // 10 seeded less 4 moved leaves 6 in A26-A, and A26-B ends with 4.
            Assert.Equal((6d, 4d), (OnHand("A26-I1", "A26-A"), OnHand("A26-I1", "A26-B")));
        }

        [Fact]
        public void ValidateAndCreateRefusesAQuantityBeyondTheStock()
        {
            InventoryTransferTests.Stock("A26-I2", "A26-C", "A26-D", 10);
            var r = Post("Documents/InventoryTransfer/ValidateAndCreate", Transfer("A26-I2", "A26-C", "A26-D", 40));
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            var validation = JToken.Parse(r.Content.ReadAsStringAsync().Result)["Validations"].Single();
            // The message repeats both figures: 40 asked for against 10 on hand in the source
            // warehouse.
            Assert.Equal("Quantity (40) of item A26-I2 exceeds the quantity on hand (10) in warehouse A26-C", (string)validation["Message"]);
            // After the refusal, the source stock is still the seeded 10.
            Assert.Equal(10d, OnHand("A26-I2", "A26-C"));
        }

        [Fact]
        public void GenerateSUFromSLRefusesAnUnknownStockTransfer()
        {
            // No stock transfer answers to code -26, and the plain-text body is compared whole.
            var r = Post("api/InventoryTransfers/GenerateSUFromSL?codeForSearch=-26", "{}");
            Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
            Assert.Equal("Cannot find StockTransfer from Single Container!", r.Content.ReadAsStringAsync().Result);
        }
    }
}
