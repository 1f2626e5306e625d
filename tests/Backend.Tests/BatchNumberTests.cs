/*
 * Checks the batch-number routes over HTTP against the test database. It covers generating a batch
 * number, the batch lists offered for returns, transfers and goods issues, and the batch scan that
 * fills in a bin. Most tests seed their own rows with TestDatabase.Execute, call the routes
 * through a client that ServiceHost builds from a registered token, and send each answer on as the
 * next request's body. They then check the returned header properties, or the rows posting leaves,
 * through TestDatabase.Scalar. The first two tests change a setting on a connection that is
 * already open, so they remove its configuration reader around the change and delete the row in
 * finally; the bin scan test instead registers its token after its setting row is written.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A15 batch generation through the 004 plug-in's generator (D2).</summary>
    public class BatchNumberTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        /// D2 on the company the project's schema makes: its CT_WMS_BatchGenerator gives a new number each call; a configured procedure
        /// is called instead, and one that gives no number leaves the date.
        [Fact]
        public void GenerateTakesTheBatchFromThePluginsProcedureTheConfiguredOneElseTheDate()
        {
            // Token.Value registers only on first use, so every later read of Token in the class
            // gives the same token and the same server-side connection.
            var client = ServiceHost.Client(Token.Value);
            // Generated sends an item header with an empty DistNumber to Generate and reads
            // DistNumber back from the answer's header; no BatchGeneratorSP row exists yet, so
            // this is the plug-in's generator at work.
            string Generated() => (string)Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I"), ("DistNumber", "")))["Header"].First(p => (string)p["Name"] == "DistNumber")["Value"];
            var first = Generated();
            // The pattern allows digits only and at least one, so an empty value or a dashed
            // date-shaped value fails here.
            Assert.Matches("^[0-9]+$", first);
            // A second call must not repeat the first, which shows the generator gives a new
            // number on each call rather than a fixed one.
            Assert.NotEqual(first, Generated());

            // A15_Generator takes one INOUT text parameter and sets it to 'A15-OWN', and the
            // BatchGeneratorSP setting names it; CREATE OR REPLACE lets the later steps swap the
            // body under the same name.
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""A15_Generator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'A15-OWN'; END $$;
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('BatchGeneratorSP', 'BatchGeneratorSP', 'A15_Generator')");
            // The server connection is found by the value the client sends in its 'token' header,
            // so the configuration change lands on the session the requests below use.
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(client.DefaultRequestHeaders.GetValues("token").First());
            // The reader is removed after the insert, which this test relies on so the following
            // Generate calls see the new BatchGeneratorSP row on the already open connection.
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            try
            {
                // This header carries no DistNumber and the check reads BatchNumber, the property
                // filled from the configured procedure's INOUT value.
                var item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I")));
                Assert.Equal("A15-OWN", (string)item["Header"].First(p => (string)p["Name"] == "BatchNumber")["Value"]);
                // A procedure that gives no number leaves the date.
                TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""A15_Generator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := NULL; END $$;");
                // With the procedure setting NULL, the expected value is today's date from the
                // test machine's clock in yyyy-MM-dd form.
                item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I")));
                Assert.Equal(System.DateTime.Now.ToString("yyyy-MM-dd"), (string)item["Header"].First(p => (string)p["Name"] == "BatchNumber")["Value"]);
                // A procedure that fails: the user settings' generation reports it, as Generate does, not a 200 without a number.
                TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""A15_Generator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'A15 generator failed'; END $$;");
                // GenerateNewUserSettings is called through PutAsync rather than Put, so the raw
                // status and body stay available for the two checks below.
                var failed = client.PutAsync("api/BatchNumbers/GenerateNewUserSettings", new StringContent(Header(("ItemCode", "A15-I"), ("DistNumber", "")), Encoding.UTF8, "application/json")).Result;
                // The body text is the assertion message, so a failure shows what the server sent
                // back.
                Assert.False(failed.IsSuccessStatusCode, failed.Content.ReadAsStringAsync().Result);
                Assert.Contains("A15 generator failed", failed.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                // The row is deleted before the reader is removed again, so the connection no
                // longer sees BatchGeneratorSP; this runs even when an assertion above fails.
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'BatchGeneratorSP'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
        }

        /// A37's return batch list, asked from the item step of a delivery's batch line that already took 1 of RX-A: RX-A shows what is left to return;
        /// every customer's delivered batches are listed, only the document customer's with ReturnDisplayBatches OnlyFromBPLSelected.
        [Fact]
        public void TheReturnBatchListLowersADeliveredBatchByWhatTheReturnAlreadyTook()
        {
            // Delivery 93721 to RBX-C1 shipped 3 of RX-A and delivery 93722 to RBX-C2 shipped 2 of
            // RX-B, both RBX-1 from RBXW. IBT1 holds the batches per delivery line, and OITL/ITL1
            // log them as -3 and -2 against the OBTN entries.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('RBX-1', 'RBX batch item', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RBXW', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (937201, 'RBX-1', 1, 'RX-A'), (937202, 'RBX-1', 2, 'RX-B');
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (93721, 93721, 15, 'RBX-C1'), (93722, 93722, 15, 'RBX-C2');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"") VALUES (93721, 0, 'RBX-1', 3, 3, 3, 3, 'RBXW'), (93722, 0, 'RBX-1', 2, 2, 2, 2, 'RBXW');
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"") VALUES (15, 93721, 0, 'RBX-1', 'RBXW', 'RX-A', 3), (15, 93722, 0, 'RBX-1', 'RBXW', 'RX-B', 2);
                INSERT INTO ""OITL"" (""LogEntry"", ""ItemCode"", ""DocEntry"", ""DocLine"", ""DocType"") VALUES (937211, 'RBX-1', 93721, 0, 15), (937212, 'RBX-1', 93722, 0, 15);
                INSERT INTO ""ITL1"" (""LogEntry"", ""ItemCode"", ""SysNumber"", ""MdAbsEntry"", ""Quantity"") VALUES (937211, 'RBX-1', 1, 937201, -3), (937212, 'RBX-1', 2, 937202, -2);");
            // Scan puts the code into both RawData and ScannerValue and appends the rest of the
            // body after a comma, so callers pass either a BusinessItem or a PlaceHolder member.
            var client = ServiceHost.Client(ServiceHost.RegisterWithScanner());
            string Scan(string route, string code, string body) => Sent(client, HttpMethod.Put, route, "{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"}," + body + "}");
            // The view's bound object is the empty return document; GetDeliveryItemListLine/93721
            // fills it with that delivery's lines.
            var view = JObject.Parse(Sent(client, HttpMethod.Get, "api/workflows/ReturnFromDelivery?subMenuName=ReturnDeliverySubMenu", ""))["DataBinding"]["Object"];
            var doc = JObject.Parse(Sent(client, HttpMethod.Put, "api/Return/GetDeliveryItemListLine/93721", view.ToString()));
            // Scanning RBX-1 against the document gives the item step; BatchInfo with RX-A then
            // answers with the step itself (no DataBinding wrapper) with that batch chosen, and
            // its Quantity is set to 1.
            var item = JObject.Parse(Scan("api/Return/Scanner", "RBX-1", "\"BusinessItem\":" + doc))["DataBinding"]["Object"];
            item = JObject.Parse(Scan("api/Return/Scanner/BatchInfo", "RX-A", "\"PlaceHolder\":{\"BusinessItems\":[" + doc + "," + item + "]}"));
            item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 1;
            // ProcessWorkflow takes the step onto the document, so doc now holds a batch line that
            // already took 1 of RX-A; scanning RBX-1 again gives a fresh step on that document,
            // which is where the list is asked from.
            doc = JObject.Parse(Sent(client, HttpMethod.Put, "api/Return/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
            item = JObject.Parse(Scan("api/Return/Scanner", "RBX-1", "\"BusinessItem\":" + doc))["DataBinding"]["Object"];
            // Listed is a local function so the same request can be sent again after the setting
            // changes.
            JArray Listed() => JArray.Parse(Sent(client, HttpMethod.Put, "api/batchnumbers/GetReturnBatchListForWhsAndItem", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
            var batches = Listed();
            // RX-A shows 2: the 3 delivered less the 1 already on the return line, 3 - 1 = 2.
            Assert.Equal("2", Column(new JArray(batches.Single(b => Column(new JArray(b), "DistNumber")[0] == "RX-A")), "Quantity")[0]);
            // Without the setting both customers' batches appear, including RX-B from RBX-C2's
            // delivery; sorting keeps the check independent of list order.
            Assert.Equal(new[] { "RX-A", "RX-B" }, Column(batches, "DistNumber").OrderBy(b => b));
            // With ReturnDisplayBatches OnlyFromBPLSelected, only the batches delivered to the
            // document's customer RBX-C1 should remain, so RX-B drops out.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ReturnDisplayBatches', 'ReturnDisplayBatches', 'OnlyFromBPLSelected')");
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(client.DefaultRequestHeaders.GetValues("token").First());
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            try
            {
                Assert.Equal(new[] { "RX-A" }, Column(Listed(), "DistNumber"));
            }
            finally
            {
                // As in the first test, the row goes first and the reader is removed after it, so
                // the connection returns to listing every customer's batches.
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'ReturnDisplayBatches'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
        }

        /// <summary>
        /// On an inventory transfer, TRB-1 is scanned and PC-2024-B is picked from its batch list
        /// with 2, and TRB-2's batch RS-77 is scanned with 4. Both are put away into bin TBM-01 of
        /// TBM and the transfer is posted; the test then checks the posted batch rows and the stock
        /// now in TBM.
        /// </summary>
        [Fact]
        public void ABatchPickedFromTheTransfersBatchListIsPostedWithTheTransfer()
        {
            // TBN has no bins and holds the stock: 3 of PC-2024-A and 2 of PC-2024-B for TRB-1,
            // and 4 of RS-77 for TRB-2. TBM manages bins and has only TBM-01 (936451). The pcs
            // unit is inserted only when missing, so the seed works whether or not another test
            // made it.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('TBN', 'TBN', 'N'), ('TBM', 'TBM', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (936451, 'TBM-01', 'TBM');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"", ""ManBtchNum"") VALUES ('TRB-1', 'TRB batch item', 'pcs', 'Y'), ('TRB-2', 'TRB scanned batch item', 'pcs', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('TRB-1', 'TBN', 5), ('TRB-1', 'TBM', 0), ('TRB-2', 'TBN', 4), ('TRB-2', 'TBM', 0);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (936411, 'TRB-1', 1, 'PC-2024-A', '2026-01-02'), (936412, 'TRB-1', 2, 'PC-2024-B', '2026-01-03'),
                    (936413, 'TRB-2', 1, 'RS-77', '2026-01-04');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('TRB-1', 1, 'TBN', 936411, 3), ('TRB-1', 2, 'TBN', 936412, 2), ('TRB-2', 1, 'TBN', 936413, 4);
                INSERT INTO ""OUOM"" (""UomEntry"", ""UomCode"", ""UomName"") SELECT 936001, 'pcs', 'pcs' WHERE NOT EXISTS (SELECT 1 FROM ""OUOM"" WHERE ""UomCode"" = 'pcs') ON CONFLICT DO NOTHING;");
            // Ok fails the test, with the body as message, on any non-success status and otherwise
            // returns the response, so each route call can be wrapped inline.
            var client = ServiceHost.Client(InventoryTransferTests.Login());
            HttpResponseMessage Ok(HttpResponseMessage r) { Assert.True(r.IsSuccessStatusCode, r.Content.ReadAsStringAsync().Result); return r; }
            // doc and item are typed business items from the transfer job tests' helpers; each
            // route's answer replaces the one it was sent with.
            var doc = InventoryTransferJobTests.NewTransfer(client, "TBN");
            var item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=TRB-1", doc).Result));
            // The item step's batch list; the user picks PC-2024-B and types 2.
            var places = new BusinessItemPlaceholder();
            // The batch list is asked with the document first and the item step second, the same
            // order the processworkflow bodies use.
            places.BusinessItems.AddRange(new[] { doc, item });
            var batches = Ok(client.PutAsJsonAsync("api/BatchNumbers/GetBatchListForWhsAndItem", places).Result).Content.ReadAsAsync<SimpleBusinessItem[]>().Result;
            // Both TBN batches of TRB-1 are offered, sorted by batch number for the comparison.
            Assert.Equal(new[] { "PC-2024-A", "PC-2024-B" }, batches.Select(b => (string)b.Header.GetValue<string>("DistNumber")).OrderBy(b => b).ToArray());
            // The user's pick is written straight into the step's DistNumber and Quantity before
            // the step goes back with the document.
            item["DistNumber"] = "PC-2024-B"; item["Quantity"] = 2d;
            var scan = new ScannerPlaceholder { PlaceHolder = new BusinessItemPlaceholder() };
            scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, item });
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventoryTransfers/scan/processworkflow", scan).Result));
            // TRB-2's batch RS-77 scanned in the item step (Scanner/BatchWithBin), 4 typed.
            item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=TRB-2", doc).Result));
            // ScannerData.RawData takes a char array; BatchWithBin answers with TRB-2's step with
            // RS-77 filled in, and only Quantity is set afterwards.
            scan = new ScannerPlaceholder { ScannerData = new ScannerData { RawData = "RS-77".ToCharArray() }, PlaceHolder = new BusinessItemPlaceholder() };
            scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, item });
            item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/BatchNumbers/Scanner/BatchWithBin", scan).Result));
            item["Quantity"] = 4d;
            scan = new ScannerPlaceholder { PlaceHolder = new BusinessItemPlaceholder() };
            scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, item });
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventoryTransfers/scan/processworkflow", scan).Result));
            // ToWhsCode and ToBinAbs name bin 936451 (TBM-01) before DoPutAway opens the put-away.
            doc["ToWhsCode"] = "TBM"; doc["ToBinAbs"] = 936451;
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/DoPutAway", doc).Result));
            // Each line is put away by its WMSLineNum, looked up by item code in the second child
            // collection, with quantity, scanQuantity and distNumber matching the pick. Each
            // answer replaces doc, so the second put-away is sent on the document that already
            // carries the first.
            foreach (var (code, qty, batch) in new[] { ("TRB-1", 2, "PC-2024-B"), ("TRB-2", 4, "RS-77") })
                doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync($"api/Inventorytransfers/Workflow/PutAwayItem?itemCode={code}&wmsLineNum={doc.Childs[1].Properties.Single(l => l["ItemCode"] == code)["WMSLineNum"]}"
                    + $"&toWhsCode=TBM&quantity={qty}&openQty=0&scanQuantity={qty}&distNumber={batch}", doc).Result));
            // The POST must answer 201 Created.
            Assert.Equal(System.Net.HttpStatusCode.Created, Ok(client.PostAsJsonAsync("API/InventoryTransfers", doc).Result).StatusCode);
            // The IBT1 rows of BaseType 67 for the TRB items must be exactly PC-2024-B 2 and RS-77
            // 4, ordered by batch number, so the unpicked PC-2024-A is not on the transfer.
            Assert.Equal("PC-2024-B 2;RS-77 4", TestDatabase.Scalar(@"SELECT STRING_AGG(""BatchNum"" || ' ' || CAST(""Quantity"" AS int), ';' ORDER BY ""BatchNum"") FROM ""IBT1"" WHERE ""ItemCode"" LIKE 'TRB-%' AND ""BaseType"" = 67"));
            // TBM's OBTQ rows, ordered by item code, must show 2 for TRB-1 and 4 for TRB-2, the
            // quantities moved.
            Assert.Equal("2;4", TestDatabase.Scalar(@"SELECT STRING_AGG(CAST(""Quantity"" AS int)::text, ';' ORDER BY ""ItemCode"") FROM ""OBTQ"" WHERE ""ItemCode"" LIKE 'TRB-%' AND ""WhsCode"" = 'TBM'"));
        }

        [Fact] // A15 on the goods issue: from its view, GBT-1 scanned, its step's batch list, GB-B picked from it with 2 typed, the issue posted
        public void ABatchPickedFromTheGoodsIssuesBatchListIsIssued()
        {
            // GB1 manages bins, and its only bin GB1-01 holds all 5 of GBT-1: 3 of GB-A and 2 of
            // GB-B, kept per warehouse in OBTQ and per bin in OBBQ.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GB1', 'GB1', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (938701, 'GB1-01', 'GB1');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"", ""ManBtchNum"") VALUES ('GBT-1', 'GBT batch item', 'pcs', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GBT-1', 'GB1', 5);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('GBT-1', 938701, 'GB1', 5);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (938711, 'GBT-1', 1, 'GB-A', '2026-01-02'), (938712, 'GBT-1', 2, 'GB-B', '2026-01-03');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('GBT-1', 1, 'GB1', 938711, 3), ('GBT-1', 2, 'GB1', 938712, 2);
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('GBT-1', 938711, 938701, 'GB1', 3), ('GBT-1', 938712, 938701, 'GB1', 2);");
            var client = ServiceHost.Client(InventoryTransferTests.Login());
            // WhsCode GB1 is set on the view's object before the scan, so the step opens for that
            // warehouse.
            var doc = JObject.Parse(Sent(client, HttpMethod.Get, "api/workflows/GoodsIssue", ""))["DataBinding"]["Object"];
            doc["Header"].First(p => (string)p["Name"] == "WhsCode")["Value"] = "GB1";
            var step = JObject.Parse(Sent(client, HttpMethod.Put, "api/goodsissue/scanner?scannerValue=GBT-1", doc.ToString()))["DataBinding"]["Object"];
            var batches = JArray.Parse(Sent(client, HttpMethod.Put, "api/BatchNumbers/GetBatchListForWhsAndItem", "{\"BusinessItems\":[" + doc + "," + step + "]}"));
            Assert.Equal(new[] { "GB-A", "GB-B" }, Column(batches, "DistNumber").OrderBy(b => b));
            // The list row of GB-B supplies the bin: its BinAbs value is copied into the step's
            // BinAbsEntry together with DistNumber and Quantity 2.
            var picked = batches.Single(b => Column(new JArray(b), "DistNumber")[0] == "GB-B")["Header"];
            foreach (var (name, value) in new (string, JToken)[] { ("DistNumber", "GB-B"), ("BinAbsEntry", picked.First(p => (string)p["Name"] == "BinAbs")["Value"]), ("Quantity", 2) })
                step["Header"].First(p => (string)p["Name"] == name)["Value"] = value;
            // The processworkflow answer is posted unchanged as the goods issue.
            var issue = Sent(client, HttpMethod.Put, "api/goodsissue/processworkflow", "{\"BusinessItems\":[" + doc + "," + step + "]}");
            Sent(client, HttpMethod.Post, "api/goodsissue", issue);
            Assert.Equal("GB-B 2", TestDatabase.Scalar(@"SELECT STRING_AGG(""BatchNum"" || ' ' || CAST(""Quantity"" AS int), ';') FROM ""IBT1"" WHERE ""ItemCode"" = 'GBT-1'"));
            // Ordered by MdAbsEntry, GB-A (938711) stays at 3 and GB-B (938712) falls from 2 to 2
            // - 2 = 0.
            Assert.Equal("3;0", TestDatabase.Scalar(@"SELECT STRING_AGG(CAST(""Quantity"" AS int)::text, ';' ORDER BY ""MdAbsEntry"") FROM ""OBTQ"" WHERE ""ItemCode"" = 'GBT-1'"));
        }

        /// <summary>
        /// BatchWithBin for an item in bin-managed A15W fills in the known batch A15-LOT and its
        /// only bin 915001 as BinAbsEntry, and answers an unknown batch with a 'Batch doesn't
        /// exist' message.
        /// </summary>
        [Fact]
        public void BatchScanWithBinTakesTheBatchesFirstBinOrRefusesAnUnknownBatch()
        {
            // The WorkflowStep_ARInvoiceCorrection_ItemDetailsBatchWorkflow setting is Mixed; the
            // document sent at each scan carries TransactionWMS ARInvoiceCorrection so that
            // setting applies.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A15W', 'A15', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (915001, 'A15W-01', 'A15W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A15-BI', 'A15 item', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (915101, 'A15-BI', 1, 'A15-LOT');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A15-BI', 915101, 915001, 'A15W', 5);
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('WorkflowStep_ARInvoiceCorrection_ItemDetailsBatchWorkflow', 'A15', 'Mixed');");
            // The settings are read when the connection opens.
            var token = ServiceHost.RegisterWithScanner();
            // Each scan builds a new client on the same token. The placeholder holds a document
            // with only TransactionWMS and an item step with BinAbsEntry 0, so any bin in the
            // answer comes from A15-LOT's OBBQ row.
            JToken Scan(string raw) => Put(ServiceHost.Client(token), "api/BatchNumbers/Scanner/BatchWithBin", "{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"PlaceHolder\":{\"BusinessItems\":["
                + Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.ARInvoiceCorrection)) + "," + Header(("ItemCode", "A15-BI"), ("WhsCode", "A15W"), ("BinAbsEntry", 0)) + "]}}");
            var item = Scan("A15-LOT");
            // The values are read as strings, so the bin compares as "915001".
            Assert.Equal(new[] { "A15-LOT", "915001" }, new[] { "DistNumber", "BinAbsEntry" }.Select(n => (string)item["Header"].First(h => (string)h["Name"] == n)["Value"]));
            // The whole answer is searched as text, since it is not an item with a header.
            Assert.Contains("Batch doesn't exist", Scan("A15-NONE").ToString());
        }
    }
}
