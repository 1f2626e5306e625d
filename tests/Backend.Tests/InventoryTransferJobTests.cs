/*
 * Runs the inventory transfer and quick SU transfer jobs end to end through the service over HTTP,
 * seeding rows with TestDatabase and checking both the answers and the posted tables. Helpers
 * build what the routes expect. NewTransfer reads a fresh transfer from its view. Pick and
 * ScannedAndPutAway pair that document with a scanned item in a ScannerPlaceholder. Item and Read
 * turn each answer back into a BusinessItem. Every route is fed the document the previous route
 * returned, so scanning, put-away and posting have to run in that order; TransferRows,
 * ScannedAndPutAway and AssertPosted take a code prefix and a bin base so that separate runs use
 * separate rows.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.Services.SU;
using OpenNETCF.IoC;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Jobs A22-A28 (A21 is in InventoryTransferTests) (inventory transfers, requests, put-away, quick SU transfer) through the service's pipeline.</summary>
    public class InventoryTransferJobTests
    {
        /// <summary>
        /// Builds the query from the two codes and unboxes the result, so Scalar must give a
        /// decimal here; A28's 0m and 6m checks rely on the same type.
        /// </summary>
        private static decimal OnHand(string item, string whs) => (decimal)TestDatabase.Scalar($@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = '{item}' AND ""WhsCode"" = '{whs}'");

        private static SubBusinessItemContainer Line(string item, string from, string to, double qty)
        {
            var l = new SubBusinessItemContainer();
            l["ItemCode"] = item; l["WhsCode"] = from; l["ToWhsCode"] = to; l["Quantity"] = qty; l["UoM"] = "pcs";
            return l;
        }

        private static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

        private static BusinessItem Read(HttpResponseMessage r) => Newtonsoft.Json.JsonConvert.DeserializeObject<BusinessItem>(Text(r));

        /// The scanned item of the item workflow (in the line's unit, from bin binAbs when > 0), sent with the document to processworkflow.
        private static HttpResponseMessage Pick(HttpClient client, BusinessItem doc, string item, double qty, double stock, int binAbs = -1)
        {
            // The item carries both Quantity, in the line's unit, and StockQuantity, which the
            // workflow checks it against: in A22, 9 against 5 is refused and 2 against 5 is
            // accepted.
            var it = new BusinessItem();
            it["ItemCode"] = item; it["WMSLineNum"] = -1; it["Type"] = "None"; it["Quantity"] = qty; it["StockQuantity"] = stock;
            // FromBinEnabled follows binAbs, so the default -1 sends no source bin while A23's
            // 990023 sends one.
            it["FromBinEnabled"] = binAbs > 0; it["BinAbs"] = binAbs;
            var scan = new ScannerPlaceholder { PlaceHolder = new BusinessItemPlaceholder() };
            // The document goes first and the scanned item second, the same order
            // ScannedAndPutAway uses.
            scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, it });
            return client.PutAsJsonAsync("api/inventoryTransfers/scan/processworkflow", scan).Result;
        }

        /// An empty transfer from warehouse whs, as the view of a new transfer gives it (its TransactionWMS, EnableArea false).
        internal static BusinessItem NewTransfer(HttpClient client, string whs)
        {
            // The view's JSON wraps the new transfer under DataBinding.Object; only the source
            // warehouse is changed, and every other field stays as the view gave it.
            var doc = Newtonsoft.Json.Linq.JObject.Parse(Text(client.GetAsync("api/workflows/NewInventoryTransfer?subMenuName=InventoryTransferSubMenu").Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
            doc["WhsCode"] = whs;
            return doc;
        }

        [Fact]
        public void A22_ScannedItemsGoOnTheTransferWithinTheStock()
        {
            InventoryTransferTests.Stock("ITS-I1", "ITS-A", "ITS-B", 5);
            InventoryTransferTests.Stock("ITS-I2", "ITS-C", "ITS-D", 4);
            // Gives ITS-I2 its own inventory unit ITSU and adds that unit; ON CONFLICT skips the
            // insert when the entry already exists.
            TestDatabase.Execute(@"UPDATE ""OITM"" SET ""InvntryUom"" = 'ITSU' WHERE ""ItemCode"" = 'ITS-I2';
                INSERT INTO ""OUOM"" (""UomEntry"", ""UomCode"", ""UomName"") VALUES (990221, 'ITSU', 'ITSU') ON CONFLICT DO NOTHING;");
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                // A scanned known item opens its item step (Workflows/InventoryTransfer/TransferItem.xml bound to BOInventoryTransfer.xml's TransferItem).
                var step = client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=ITS-I2", NewTransfer(client, "ITS-C")).Result;
                Assert.Equal(HttpStatusCode.OK, step.StatusCode);
                // The step answers with the item view, whose Header is a list of Name/Value pairs.
                var bound = Newtonsoft.Json.Linq.JObject.Parse(Text(step))["DataBinding"]["Object"]["Header"];
                // 4 is the quantity given to Stock for ITS-I2 from ITS-C, the warehouse of the
                // transfer sent with the scan.
                Assert.Equal(4d, (double)bound.Single(p => (string)p["Name"] == "StockQuantity")["Value"]);

                var doc = NewTransfer(client, "ITS-A");
                // On the scanner route an unknown code gets the SU Code or SSCC message, while in
                // the item workflow the same code is refused as an item.
                Assert.Contains("Incorrect SU Code or SSCC", Text(client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=ITS-NONE", doc).Result));
                Assert.Contains("Invalid Item Code", Text(Pick(client, doc, "ITS-NONE", 1, 5)));
                // 9 asked against a stock of 5 is refused; 2 against 5 below is accepted.
                Assert.Contains("Not enough stock quantity", Text(Pick(client, doc, "ITS-I1", 9, 5)));
                var r = Pick(client, doc, "ITS-I1", 2, 5);
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                // Childs[0] of the returned document holds the transfer's lines, and after one
                // accepted scan it holds exactly one.
                var line = Read(r).Childs[0].Properties.Single();
                Assert.Equal("ITS-I1", (string)line["ItemCode"]);
                Assert.Equal(2d, (double)line["Quantity"]);
            }
        }

        /// A22 with the serialization add-on: a scanned serial of a batch serialization record (an item with an inventory
        /// unit, pcs) goes on the transfer as one of the record's batch.
        [Fact]
        public void A22_AScannedBatchSerializedUnitGoesOnTheTransferAsItsBatch()
        {
            InventoryTransferTests.Stock("ITZ-I", "ITZ-A", "ITZ-B", 1);
            // Makes ITZ-I batch-managed with batch ITZ-B1, holding 1 in ITZ-A, and adds a
            // serialization record ITZ-S1 that points at that batch and warehouse.
            TestDatabase.Execute(@"UPDATE ""OITM"" SET ""ManBtchNum"" = 'Y' WHERE ""ItemCode"" = 'ITZ-I';
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (990229, 'ITZ-I', 1, 'ITZ-B1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('ITZ-I', 1, 'ITZ-A', 990229, 1);
                INSERT INTO ""@CT_SR_OSMD"" (""Code"", ""U_ItemCode"", ""U_DistNumber"", ""U_WhsCode"", ""U_LStatus"") VALUES ('ITZ-S1', 'ITZ-I', 'ITZ-B1', 'ITZ-A', 5);");
            var token = InventoryTransferTests.Login();
            // The checks run inside WithSerializationAddOn for this login, with a client built
            // from the same token.
            ServiceHost.WithSerializationAddOn(token, () =>
            {
                var client = ServiceHost.Client(token);
                // The raw scanned value is escaped so that it reaches the route whole as the
                // scannerValue query parameter.
                var r = client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=" + System.Uri.EscapeDataString("]C121ITZ-S1"), NewTransfer(client, "ITZ-A")).Result;
                Assert.True(r.IsSuccessStatusCode, Text(r));
                var line = Item(r).Childs[0].Properties.Single();
                // Expects "ITZ-I ITZ-B1 1": the record's item, its batch as the line's single
                // sub-line, and that sub-line's quantity.
                Assert.Equal("ITZ-I ITZ-B1 1", $"{line["ItemCode"]} {line.SubLines.Single()["DistNumber"]} {line.SubLines.Single()["Quantity"]}");
            });
        }

        [Fact]
        public void A23_PutAwayTakesThePickedLineToTheTargetWarehouseButNotToItsOwnBin()
        {
            InventoryTransferTests.Stock("ITP-I1", "ITP-A", "ITP-B", 5);
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                // Picks 3 of the 5 from bin 990023, so the line's source bin is 990023.
                var doc = Read(Pick(client, NewTransfer(client, "ITP-A"), "ITP-I1", 3, 5, 990023));
                doc["ToWhsCode"] = "ITP-B"; doc["ToBinAbs"] = 990023; doc["PutAwaySelectedBinAbs"] = "";
                // The target bin 990023 equals the source bin of the picked line, so the put-away
                // is refused.
                Assert.Contains("From and To Bin Location can not be the same.", Text(client.PutAsJsonAsync("api/InventoryTransfers/DoPutAway", doc).Result));
                // With no target bin (-1) the same document passes DoPutAway.
                doc["ToBinAbs"] = -1;
                doc = Read(client.PutAsJsonAsync("api/InventoryTransfers/DoPutAway", doc).Result);
                // The put-away step (Workflows/InventoryTransfer/PutAwayItem.xml bound to BOInventoryTransfer.xml's PutAwayItem) gives the item the user completes with its quantity.
                var put = Newtonsoft.Json.Linq.JObject.Parse(Text(client.PutAsJsonAsync("api/Inventorytransfers/Workflow/PutAwayItem?itemCode=ITP-I1&wmsLineNum=0&toWhsCode=ITP-B&quantity=3&openQty=3", doc).Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
                // The step's item is marked completed with the full quantity of 3 before it is
                // sent back.
                put["Completed"] = true; put["Quantity"] = 3d;
                var items = new BusinessItemPlaceholder();
                items.BusinessItems.AddRange(new[] { doc, put });
                // processPutAway takes the document and the completed item as a pair; Childs[1] of
                // its answer holds the put-away lines.
                var line = client.PutAsJsonAsync("api/InventoryTransfers/processPutAway?itemCode=ITP-I1", items).Result.Content.ReadAsAsync<BusinessItem>().Result.Childs[1].Properties.Single();
                Assert.Equal("ITP-B", (string)line["WhsCode"]);
                Assert.Equal(3d, (double)line["PutQuantity"]);
                // Completed comes back as the string "1" and not as a boolean.
                Assert.Equal("1", (string)line["Completed"]);
            }
        }

        /// The view's item of a step (its DataBinding's object) or the document a route returned.
        internal static BusinessItem Item(HttpResponseMessage r)
        {
            var json = Newtonsoft.Json.Linq.JObject.Parse(Text(r));
            // Step views nest the item under DataBinding.Object, while plain route answers are the
            // document itself; the null-conditional and ?? fall back to the whole JSON when either
            // key is missing.
            return (json["DataBinding"]?["Object"] ?? json).ToObject<BusinessItem>();
        }

        /// Rows of A22/A23/A25 (p "TF": warehouses TFA with bins b+1 TFA-S1, b+2 TFA-S2 and TFB with bin b+101 TFB-K1, bins on;
        /// TF-HAMMER (pcs) 7 in b+1, TF-NAILS (box) 30 in b+2).
        internal static void TransferRows(string p, int b) => TestDatabase.Execute($@"
            INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('{p}A', '{p}A', 'Y'), ('{p}B', '{p}B', 'Y');
            INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES ({b + 1}, '{p}A-S1', '{p}A'), ({b + 2}, '{p}A-S2', '{p}A'), ({b + 101}, '{p}B-K1', '{p}B');
            INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('{p}-HAMMER', 'Hammer', 'pcs'), ('{p}-NAILS', 'Nails', 'box');
            INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('{p}-HAMMER', '{p}A', 7), ('{p}-HAMMER', '{p}B', 0), ('{p}-NAILS', '{p}A', 30), ('{p}-NAILS', '{p}B', 0);
            INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('{p}-HAMMER', {b + 1}, '{p}A', 7), ('{p}-NAILS', {b + 2}, '{p}A', 30);
            INSERT INTO ""OUOM"" (""UomEntry"", ""UomCode"", ""UomName"") SELECT 936000 + n, u, u FROM (VALUES (1, 'pcs'), (2, 'box')) v (n, u)
                WHERE NOT EXISTS (SELECT 1 FROM ""OUOM"" WHERE ""UomCode"" = u) ON CONFLICT DO NOTHING;");

        /// p-HAMMER 4 from bin b+1 and p-NAILS 12 from b+2 scanned onto the view's new transfer from pA (or the transfer doc) and put away
        /// to pB bin b+101, line by line (or all at once), each route fed the item the previous one returned.
        internal static BusinessItem ScannedAndPutAway(HttpClient client, string p, int b, BusinessItem doc = null, bool all = false)
        {
            // Without a document, it starts from the view's new transfer out of warehouse pA.
            doc = doc ?? NewTransfer(client, p + "A");
            foreach (var (code, qty, bin) in new[] { (p + "-HAMMER", 4d, b + 1), (p + "-NAILS", 12d, b + 2) })
            {
                // Each scan sends the latest document, so the second scan carries the line the
                // first scan added.
                var r = client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=" + code, doc).Result;
                Assert.True(r.IsSuccessStatusCode, Text(r));
                var item = Item(r);  // the item step
                // The item step's answer is completed with the quantity and source bin, then sent
                // back paired with the document.
                item["Quantity"] = qty; item["BinAbs"] = bin;
                var scan = new ScannerPlaceholder { PlaceHolder = new BusinessItemPlaceholder() };
                scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, item });
                r = client.PutAsJsonAsync("api/inventoryTransfers/scan/processworkflow", scan).Result;
                Assert.True(r.IsSuccessStatusCode, Text(r));
                // The answer becomes the document for the next scan.
                doc = Item(r);
            }
            // The target is pB's bin b+101, which differs from both source bins.
            doc["ToWhsCode"] = p + "B"; doc["ToBinAbs"] = b + 101;
            var put = client.PutAsJsonAsync("api/InventoryTransfers/DoPutAway", doc).Result;
            Assert.True(put.IsSuccessStatusCode, Text(put));
            doc = Item(put);
            if (all)
            {
                // putawayall completes every line in one call and its answer is returned as it is.
                put = client.PutAsJsonAsync("api/inventorytransfers/putawayall", doc).Result;
                Assert.True(put.IsSuccessStatusCode, Text(put));
                return Item(put);
            }
            // Each line's put-away step, its quantity scanned, completes the line and gives the document.
            foreach (var line in doc.Childs[1].Properties.ToList())
            {
                var r = client.PutAsJsonAsync($"api/Inventorytransfers/Workflow/PutAwayItem?itemCode={line["ItemCode"]}&wmsLineNum={line["WMSLineNum"]}&toWhsCode={p}B"
                    + $"&quantity={line["Quantity"]}&openQty={line["PutQuantity"]}&scanQuantity={line["Quantity"]}", doc).Result;
                Assert.True(r.IsSuccessStatusCode, Text(r));
                doc = Item(r);
            }
            return doc;
        }

        /// The posted transfer of ScannedAndPutAway: its lines and the bins' stock after it.
        internal static void AssertPosted(string p, int b)
        {
            // The WTR1 lines, ordered by item code: HAMMER 4 and NAILS 12, both from pA to pB.
            Assert.Equal($"{p}-HAMMER 4 {p}A {p}B;{p}-NAILS 12 {p}A {p}B", TestDatabase.Scalar($@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS int) || ' ' || ""FromWhsCod"" || ' ' || ""WhsCode"", ';'
                ORDER BY ""ItemCode"") FROM ""WTR1"" WHERE ""ItemCode"" LIKE '{p}-%'"));
            // Bin stock ordered by bin, then quantity. With b = 936100: 936101 keeps 7-4 = 3
            // hammers, 936102 keeps 30-12 = 18 boxes of nails, and 936201 receives rows of 4 and
            // 12.
            Assert.Equal($"{b + 1} 3;{b + 2} 18;{b + 101} 4;{b + 101} 12", TestDatabase.Scalar($@"SELECT STRING_AGG(""BinAbs"" || ' ' || CAST(""OnHandQty"" AS int), ';' ORDER BY ""BinAbs"", ""OnHandQty"")
                FROM ""OIBQ"" WHERE ""ItemCode"" LIKE '{p}-%'"));
        }

        [Fact]
        public void A22_A23_TheViewsTransferPutAwayIsPosted()
        {
            // Put away line by line, and all at once (putawayall).
            foreach (var (p, b, all) in new[] { ("TF", 936100, false), ("TW", 937300, true) })
            {
                TransferRows(p, b);
                using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
                {
                    var r = client.PostAsJsonAsync("API/InventoryTransfers", ScannedAndPutAway(client, p, b, all: all)).Result;
                    // Posting the put-away document has to answer 201 Created; the body is shown
                    // if it doesn't.
                    Assert.True(HttpStatusCode.Created == r.StatusCode, Text(r));
                }
                AssertPosted(p, b);
            }
        }

        [Fact]
        public void A28_TheStartScreensQuickTransferPostsTheScannedUnitToTheScannedBin()
        {
            // Unit QSU-77, open in QSA bin 936901, holds the whole stock of both items: 8 QS-PAINT
            // and 2 QS-ROLLER. QSB-01 (936951) is the target bin.
            TestDatabase.Execute(@"
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('QSA', 'QSA', 'Y'), ('QSB', 'QSB', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (936901, 'QSA-01', 'QSA'), (936902, 'QSA-02', 'QSA'), (936951, 'QSB-01', 'QSB');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('QS-PAINT', 'Paint', 'pcs'), ('QS-ROLLER', 'Roller', 'pcs');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('QS-PAINT', 'QSA', 8), ('QS-PAINT', 'QSB', 0), ('QS-ROLLER', 'QSA', 2), ('QS-ROLLER', 'QSB', 0);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('QS-PAINT', 936901, 'QSA', 8), ('QS-ROLLER', 936901, 'QSA', 2);
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                    VALUES ('QSU-77', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'QSU-77', '', 'O', 'QSA', 936901, '', now(), 1200);
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                    VALUES ('QSU-77', 0, 'QS-PAINT', 8, 'IT', 'N', '', 0), ('QSU-77', 1, 'QS-ROLLER', 2, 'IT', 'N', '', 0);");
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                var doc = Item(client.GetAsync("api/workflows/SUQuickTransfer").Result);
                // The unit scanned on the start screen, then its target bin.
                foreach (var (value, action) in new[] { ("QSU-77", "SUList"), ("QSB-01", "ToWhs") })
                {
                    var scan = new ScannerPlaceholder { BusinessItem = doc };
                    var r = client.PutAsJsonAsync($"api/suquicktransfer/Scanner?scannerValue={value}&ScannerAction={action}", scan).Result;
                    Assert.True(r.IsSuccessStatusCode, Text(r));
                    doc = Item(r);
                }
                var posted = client.PostAsJsonAsync("api/suquicktransfer", doc).Result;
                Assert.True(HttpStatusCode.Created == posted.StatusCode, posted.Content?.ReadAsStringAsync().Result);
            }
            // Both lines of the unit are posted, QSA to QSB, with the unit's quantities.
            Assert.Equal("QS-PAINT 8 QSA QSB;QS-ROLLER 2 QSA QSB", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS int) || ' ' || ""FromWhsCod"" || ' ' || ""WhsCode"", ';'
                ORDER BY ""ItemCode"") FROM ""WTR1"" WHERE ""ItemCode"" LIKE 'QS-%'"));
            // After posting, the unit itself records QSB and bin 936951.
            Assert.Equal("QSB 936951", TestDatabase.Scalar(@"SELECT ""U_WhsCode"" || ' ' || ""U_BinAbs"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'QSU-77'"));
        }

        [Fact]
        public void A28_QuickTransferMovesTheWholeUnitAndItsStock()
        {
            InventoryTransferTests.Stock("ITU-I1", "ITU-A", "ITU-B", 6);
            TestDatabase.Execute(@"
                DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'ITU28'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'ITU28';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                    VALUES ('ITU28', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'ITU28', '', 'O', 'ITU-A', 0, '', now(), 1200);
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                    VALUES ('ITU28', 0, 'ITU-I1', 6, 'IT', 'N', '', 0);");
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var doc = new BusinessItem();  // the header of the quick transfer screen
                // The header is built by hand, with the selection flags off and an empty location.
                doc["SUSelectByScanOnly"] = false; doc["SUScan"] = false; doc["WhsCode"] = ""; doc["BinAbs"] = 0; doc["BinCode"] = "";
                Assert.Contains("SU does not exists", Text(client.PutAsJsonAsync("api/suquicktransfer/selectexistingsu?code=ITU-NONE", doc).Result));
                // Selecting ITU28 fills the header from the unit, including its warehouse ITU-A.
                doc = client.PutAsJsonAsync("api/suquicktransfer/selectexistingsu?code=ITU28", doc).Result.Content.ReadAsAsync<BusinessItem>().Result;
                Assert.Equal("ITU-A", (string)doc["WhsCode"]);
                // A target equal to the unit's own warehouse is refused.
                Assert.Contains("Destination warehouse must be different from source",
                    Text(client.PutAsJsonAsync("api/suquicktransfer/selectwhs?ToWhsCode=ITU-A", doc).Result));
                doc = client.PutAsJsonAsync("api/suquicktransfer/selectwhs?ToWhsCode=ITU-B", doc).Result.Content.ReadAsAsync<BusinessItem>().Result;
                Assert.Equal(HttpStatusCode.Created, client.PostAsJsonAsync("api/suquicktransfer", doc).Result.StatusCode);
            }
            // Takes the quantity from the newest transfer document that has an ITU-I1 line.
            Assert.Equal(6m, TestDatabase.Scalar(@"SELECT T1.""Quantity"" FROM ""OWTR"" T0 JOIN ""WTR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
                WHERE T1.""ItemCode"" = 'ITU-I1' ORDER BY T0.""DocEntry"" DESC LIMIT 1"));
            // The whole 6 has left ITU-A and arrived in ITU-B, and the unit's warehouse follows.
            Assert.Equal(0m, OnHand("ITU-I1", "ITU-A"));
            Assert.Equal(6m, OnHand("ITU-I1", "ITU-B"));
            Assert.Equal("ITU-B", TestDatabase.Scalar(@"SELECT ""U_WhsCode"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'ITU28'"));
        }

    }
}
