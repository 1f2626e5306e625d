/*
 * Exercises posting a stock transfer over HTTP against a seeded test database. Each test seeds
 * items and warehouses, and the first also seeds bins. It posts a BusinessItem with PickItems and
 * PutAwayItems sections through the hosted service's client, then checks the response and the rows
 * left in WTR1, OITW and OIBQ. Group wraps lines into a named section, and Stock and Login come
 * from InventoryTransferTests.
 */
using System.Net;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A22's posting: POST API/InventoryTransfers with pick and put-away sections saves the stock transfer.</summary>
    public class InventoryTransferPostTests
    {
        /// <summary>
        /// Builds one section: its Id is the section name the service looks for, such as
        /// ContainerItems.PickItems, and the given lines become its Properties in the order passed.
        /// </summary>
        private static SubBusinessItem Group(string id, params SubBusinessItemContainer[] lines)
        {
            var group = new SubBusinessItem { Id = id };
            group.Properties.AddRange(lines);
            return group;
        }

        [Fact]
        public void A22_PostMovesThePickedStockToThePutAwayBin()
        {
            InventoryTransferTests.Stock("ITG-I1", "ITG-A", "ITG-B", 5);
            // Turns both warehouses bin-enabled and puts all 5 units of ITG-I1 into bin 922001;
            // deleting first lets the inserts succeed when the same keys are already present.
            TestDatabase.Execute(@"UPDATE ""OWHS"" SET ""BinActivat"" = 'Y' WHERE ""WhsCode"" IN ('ITG-A', 'ITG-B');
                DELETE FROM ""OBIN"" WHERE ""AbsEntry"" IN (922001, 922002); DELETE FROM ""OIBQ"" WHERE ""ItemCode"" = 'ITG-I1';
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (922001, 'ITG-A-01', 'ITG-A'), (922002, 'ITG-B-01', 'ITG-B');
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('ITG-I1', 922001, 'ITG-A', 5);");
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                // The first post carries only the header warehouses and no sections, so the
                // service refuses it with BadRequest and that exact text.
                var doc = new BusinessItem();
                doc["FromWhsCode"] = "itg-a"; doc["ToWhsCode"] = "ITG-B";
                var r = client.PostAsJsonAsync("API/InventoryTransfers", doc).Result;
                Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
                Assert.Equal("Missing PutAwayItems and/or PickItems section", r.Content.ReadAsStringAsync().Result);

                // The pick line gets the document's warehouses; the empty SKU line with an empty allocation is dropped before saving.
                var pick = new SubBusinessItemContainer { ["ItemCode"] = "ITG-I1", ["Quantity"] = 3d, ["BinAllocation"] = new JObject { ["BinAbsEntry"] = 922001 } };
                var empty = new SubBusinessItemContainer { ["ItemCode"] = "", ["BinAllocation"] = new JObject() };
                // The put-away line names the destination bin both by code ITG-B-01 and by
                // AbsEntry 922002.
                var put = new SubBusinessItemContainer { ["ItemCode"] = "ITG-I1", ["Quantity"] = 3d, ["ItemType"] = "IT", ["ToWhsCode"] = "ITG-B", ["ToBinCode"] = "ITG-B-01", ["ToBinAbs"] = 922002 };
                doc.Childs.Add(Group(ContainerItems.PickItems, pick, empty));
                doc.Childs.Add(Group(ContainerItems.PutAwayItems, put));
                // The same document is posted again, now with both sections: the pick line takes 3
                // of the 5 units in bin 922001.
                r = client.PostAsJsonAsync("API/InventoryTransfers", doc).Result;
                Assert.Equal(HttpStatusCode.Created, r.StatusCode);
                var line = r.Content.ReadAsAsync<BusinessItem>().Result.SubItems[ContainerItems.PickItems];
                // The header was sent as lower-case "itg-a" but the returned pick line holds
                // "ITG-A"; Assert.Single also shows the empty line is gone.
                Assert.Equal("ITG-A", (string)Assert.Single(line)["FromWhsCode"]);
            }
            // Worked numbers: bin 922001 held 5, less 3 leaves 2, and bin 922002 and warehouse
            // ITG-B hold 3; the Quantity column prints with six decimals.
            Assert.Equal("ITG-A ITG-B 3.000000", TestDatabase.Scalar(@"SELECT T1.""FromWhsCod"" || ' ' || T1.""WhsCode"" || ' ' || T1.""Quantity"" FROM ""WTR1"" T1
                WHERE T1.""ItemCode"" = 'ITG-I1' ORDER BY T1.""DocEntry"" DESC LIMIT 1"));
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'ITG-I1' AND ""WhsCode"" = 'ITG-B'"));
            Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""OnHandQty"" FROM ""OIBQ"" WHERE ""ItemCode"" = 'ITG-I1' AND ""BinAbs"" = 922001"));
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""OnHandQty"" FROM ""OIBQ"" WHERE ""ItemCode"" = 'ITG-I1' AND ""BinAbs"" = 922002"));
        }

        [Fact]
        public void A22_ItemsOutOfSUWithoutTheDocumentsToWarehouseStampsTheLineEmptyAndPuttingAwayWithoutBinsSaves()
        {
            InventoryTransferTests.Stock("ITG-I4", "ITG-C", "ITG-D", 2);
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                var doc = new BusinessItem();
                // The document has no to-warehouse and ItemsOutOfSU set; only the put-away line
                // names ITG-D, and neither line has bin fields.
                doc["FromWhsCode"] = "itg-c"; doc["ToWhsCode"] = null; doc["ItemsOutOfSU"] = true;
                doc.Childs.Add(Group(ContainerItems.PickItems, new SubBusinessItemContainer { ["ItemCode"] = "ITG-I4", ["Quantity"] = 2d }));
                doc.Childs.Add(Group(ContainerItems.PutAwayItems, new SubBusinessItemContainer { ["ItemCode"] = "ITG-I4", ["Quantity"] = 2d, ["ItemType"] = "IT", ["ToWhsCode"] = "ITG-D" }));
                var r = client.PostAsJsonAsync("API/InventoryTransfers", doc).Result;
                // Assert.True with the response body as its message shows the service's error text
                // if the post is not Created.
                Assert.True(r.StatusCode == HttpStatusCode.Created, r.Content.ReadAsStringAsync().Result);
                // The single pick line's ToWhsCode comes back as an empty string rather than null
                // or ITG-D.
                Assert.Equal("", (string)Assert.Single(r.Content.ReadAsAsync<BusinessItem>().Result.SubItems[ContainerItems.PickItems])["ToWhsCode"]);
            }
            Assert.Equal("ITG-C ITG-D 2.000000", TestDatabase.Scalar(@"SELECT T1.""FromWhsCod"" || ' ' || T1.""WhsCode"" || ' ' || T1.""Quantity"" FROM ""WTR1"" T1
                WHERE T1.""ItemCode"" = 'ITG-I4' ORDER BY T1.""DocEntry"" DESC LIMIT 1"));
        }
    }
}
