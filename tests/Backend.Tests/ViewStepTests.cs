/*
 * Calls the service's view and step endpoints over HTTP with a logged-in token and checks each
 * answer against rows written straight into the test database. The first use of Token seeds the
 * shared V18 items, warehouses, bin and stock and logs in. Put and PutJson record the route in
 * last, so a failed assertion in Bound names the step, and Bound reads one header value of the
 * returned bound object. Doc supplies a one-line document for the item steps. The last test chains
 * scanner, workflow, dimensions, series and posting calls, each sending the document the one
 * before returned, then reads the posted lines back with SQL.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The steps that read the shipped views, queries, images and translations (Workflows/, BusinessObjects/, Images/, Translations/, Resources/Queries) answer from the rows given.</summary>
    public class ViewStepTests
    {
        /// <summary>
        /// Lazy, so seeding and login happen once for the class, on the first Token.Value. The
        /// deletes let the inserts run again over leftover V18 rows. Stock is V18-I 7 in V18A and 3
        /// in V18B (all of it in bin 918001), and V18-B 5 in V18A.
        /// </summary>
        private static readonly Lazy<string> Token = new Lazy<string>(() =>
        {
            TestDatabase.EnsureCreated();
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" LIKE 'V18-%'; DELETE FROM ""OITW"" WHERE ""ItemCode"" LIKE 'V18-%'; DELETE FROM ""OWHS"" WHERE ""WhsCode"" LIKE 'V18%';
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"", ""ManBtchNum"") VALUES ('V18-I', 'V18 item', 'V18U', 'N'), ('V18-B', 'V18 batch item', 'pcs', 'Y');
                INSERT INTO ""OUOM"" (""UomEntry"", ""UomCode"", ""UomName"") VALUES (918001, 'V18U', 'V18U') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('V18A', 'V18A', 'N'), ('V18B', 'V18B', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (918001, 'V18B-01', 'V18B');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('V18-I', 'V18A', 7), ('V18-I', 'V18B', 3), ('V18-B', 'V18A', 5);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('V18-I', 918001, 'V18B', 3);");
            return InventoryTransferTests.Login();
        });

        /// <summary>
        /// An absent body reads as an empty string, which Bound then treats as a failure.
        /// </summary>
        private static string Text(HttpResponseMessage r) => r.Content == null ? "" : r.Content.ReadAsStringAsync().Result;

        private static string last;

        /// <summary>
        /// The assignment only records the route for failure messages; for any non-null route the
        /// request is sent and its result awaited synchronously.
        /// </summary>
        private static HttpResponseMessage Put(string route, object body) => (last = route) == null ? null : ServiceHost.Client(Token.Value).PutAsJsonAsync(route, body).Result;

        private static HttpResponseMessage PutJson(string route, string json) => (last = route) == null ? null : ServiceHost.Client(Token.Value).PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;

        /// A header value of the workflow's bound object (the step answered 200).
        private static string Bound(HttpResponseMessage r, string name)
        {
            var text = Text(r);
            // Fails unless the step answered 200 with a body; the message carries the route, the
            // status and the body.
            Assert.True(r.StatusCode == HttpStatusCode.OK && text != "", last + " " + r.StatusCode + " " + text);
            var bound = JObject.Parse(text)["DataBinding"];
            // A body without DataBinding fails here, and only its first 300 characters go into the
            // message.
            Assert.True(bound != null, text.Substring(0, Math.Min(300, text.Length)));
            // Yields null when no header property has that name; a numeric value comes back as its
            // text, so a stock of 7 reads as "7".
            return (string)bound["Object"]["Header"].FirstOrDefault(p => (string)p["Name"] == name)?["Value"];
        }

        /// A document of the transaction with one line of item V18-I from warehouse V18A (WMSLineNum 1).
        private static BusinessItem Doc(TransactionWMS transaction)
        {
            // The line asks for 5 with none counted yet (Quantity 0, DisplayQty "0/5"), and its
            // WMSLineNum 1 matches the wmsLineNum=1 the step routes send.
            var doc = new BusinessItem { WorkflowID = "V18" };
            doc["TransactionWMS"] = (int)transaction; doc["CardCode"] = "V18C";
            var l = new SubBusinessItemContainer();
            l["ItemCode"] = "V18-I"; l["ItemName"] = "V18 item"; l["WhsCode"] = "V18A"; l["ToWhsCode"] = "V18A"; l["ManageType"] = "N"; l["UoM"] = "pcs"; l["UOM"] = "pcs";
            l["Quantity"] = 0d; l["QuantityBaseUnits"] = 0d; l["OpenQuantity"] = 5d; l["Ordered"] = 5d; l["DisplayQty"] = "0/5"; l["NumPerMsr"] = 1d;
            l["WMSLineNum"] = 1; l["BaseDocEntry"] = 0; l["BaseDocLineNum"] = 0;
            // The line goes into the first and only child, whose Id is Items, which is why
            // Childs[0] is used next.
            doc.Childs.Add(new SubBusinessItem { Id = "Items" });
            doc.Childs[0].Properties.Add(l);
            return doc;
        }

        [Fact]
        public void A1_StartScreenListsTheMenuWithoutThePDCButtonAndServesItsImages()
        {
            var start = JArray.Parse(Text(ServiceHost.Client(Token.Value).GetAsync("api/Initializations").Result))[0];
            var buttons = start["Forms"][0]["Items"].Select(i => (string)i["Uid"]).ToArray();
            Assert.Contains("btnNewInventoryTransfer", buttons);
            Assert.DoesNotContain("btnPDC", buttons);
            var image = (string)start["Initialization"]["Images"][0]["Uid"];
            // The image route answers a JSON string holding base64, so it is parsed as a token
            // before decoding; only the first four decoded bytes are compared.
            var png = Convert.FromBase64String((string)JToken.Parse(Text(ServiceHost.Client(Token.Value).GetAsync("api/resources/images/png/" + image).Result)));
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4).ToArray());
        }

        /// A3: every button of the start screen opens its view by its Url as given, bound to a business object; dispatch control answers
        /// its own refusal while none of its verification settings is on.
        [Fact]
        public void A3_EveryStartButtonOpensAViewBoundToABusinessObject()
        {
            var client = ServiceHost.Client(Token.Value);
            var start = JArray.Parse(Text(client.GetAsync("api/Initializations").Result))[0];
            // Collects every action Url of every start-screen item; the count asserted next fixes
            // how many actions the menu holds.
            var urls = start["Forms"][0]["Items"].SelectMany(i => i.SelectTokens("Specyfic.Actions[*].Url")).Select(u => (string)u).ToArray();
            Assert.Equal(20, urls.Length);
            // A view counts as refused when it does not answer 200 or its binding has no business
            // object Id. The || skips parsing a non-200 body, and the ?. chain turns a missing
            // part into null rather than an exception.
            var refused = urls.Select(url => (url, r: client.GetAsync(url).Result)).Where(u => u.r.StatusCode != HttpStatusCode.OK
                || string.IsNullOrEmpty((string)JObject.Parse(Text(u.r))["DataBinding"]?["Object"]?["BusinessObject"]?["Id"])).Select(u => u.url + " " + Text(u.r));
            // The refusal body is a JSON string, hence the quotes kept in the expected text.
            Assert.Equal(new[] { "api/Workflows/DispatchControl \"To enable Dispatch Control please check proper settings in Custom Configuration\"" }, refused.ToArray());
        }

        [Fact]
        public void ItemStepsAreBoundToTheScannedItemsData()
        {
            Assert.Equal("V18 item", Bound(PutJson("api/whsinfo/scan/item", "{\"ScannerData\":{\"RawData\":\"V18-I\"},\"BusinessItem\":{\"Header\":[]}}"), "ItemName"));
            Assert.Equal("V18-I", Bound(PutJson("api/Items/Scanner/AddItem", "{\"ScannerData\":{\"RawData\":\"V18-I\"},\"BusinessItem\":"
                + ServiceHost.Header(("TransactionWMS", 0), ("WhsCode", "V18A")) + "}"), "ItemCode"));
            Assert.Equal("V18 item", Bound(Put("api/GoodsReceiptPO/Workflow/GoodsReceiptPOItem?wmsLineNum=1", Doc(TransactionWMS.GoodsReceiptPO)), "ItemName"));
            Assert.Equal("V18-I", Bound(Put("api/GoodsReceipt/Workflow/GoodsReceiptItem?wmsLineNum=1", Doc(TransactionWMS.GoodsReceipt)), "ItemCode"));
            Assert.Equal("V18-I", Bound(Put("api/Return/Workflow/ReturnItem?wmsLineNum=1", Doc(TransactionWMS.Return)), "ItemCode"));
            Assert.Equal("V18 item", Bound(Put("api/PickAndPack/Workflow/PickItem?wmsLineNum=1", Doc(TransactionWMS.PickList)), "ItemName"));
            // 7 is V18-I's OnHand in V18A, the warehouse of Doc's line.
            Assert.Equal("7", Bound(Put("api/InventoryTransferRequest/Workflow/InvReqDetails?wmsLineNum=1", Doc(TransactionWMS.InventoryTransferRequest)), "StockQuantity"));
            // A22 in a bin warehouse: no bin chosen yet (BinAbs 0) leaves the stock of the warehouse.
            var transfer = new BusinessItem { BusinessObject = new CylaLia.WebAPI.Model.BO.BusinessObject() };
            transfer.BusinessObject.Childs.Add(new CylaLia.WebAPI.Model.BO.SubBusinessObject { Name = "PutAwayItem" });
            transfer["WhsCode"] = "V18B"; transfer["EnableArea"] = false; transfer["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
            var step = Put("api/inventorytransfer/scanner?scannerValue=V18-I", transfer);
            // One response is read twice: StockQuantity 3 is V18-I's OnHand in V18B, and BinAbs
            // stays 0 because no bin was picked.
            Assert.Equal(new[] { "3", "0" }, new[] { Bound(step, "StockQuantity"), Bound(step, "BinAbs") });
        }

        [Fact]
        public void SUStepsShowTheNewUnitAndAUnitsContent()
        {
            // DocEntry is one past the table's largest (1 on an empty table), so the unit takes an
            // entry number no row holds yet. The unit lies in V18A with no bin and holds 4 of
            // V18-I.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'V18SU'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'V18SU';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                    VALUES ('V18SU', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'V18SU', '', 'O', 'V18A', 0, '', now(), 1200);
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"") VALUES ('V18SU', 0, 'V18-I', 4, 'IT', 'N', '', 0);");
            Assert.Equal("V18A", Bound(PutJson("api/su/newsu?selectedOption=0", ServiceHost.Header(("WhsCode", "V18A"))), "WhsCode"));
            var info = JObject.Parse(Text(PutJson("api/su/workflow/sudetails", ServiceHost.Header(("SUCode", "V18SU")))))["DataBinding"]["Object"];
            // The first child's first row is the unit's first content line.
            var line = info["Childs"][0]["Properties"][0]["Properties"];
            // Quantity is read as a double, so 4 prints as "4" and the pair reads "V18-I/4".
            Assert.Equal("V18-I/4", (string)line.First(p => (string)p["Name"] == "ItemCode")["Value"] + "/" + (double)line.First(p => (string)p["Name"] == "Quantity")["Value"]);
        }

        [Fact]
        public void FormsAndListsAnswerFromTheRows()
        {
            // Count document 918045 names its line 'V18 counted item', unlike OITM's 'V18 item',
            // so the expected name shows the step reads the document line. Of series 918001 (group
            // 1, open), 918002 (group 1, locked) and 918003 (group 2, open), only the first is
            // expected. Of batches V18-B1 (status 0, 5 in V18A) and V18-B2 (status 1, 2), only
            // V18-B1 is expected.
            TestDatabase.Execute(@"DELETE FROM ""INC1"" WHERE ""DocEntry"" = 918045; DELETE FROM ""OINC"" WHERE ""DocEntry"" = 918045; DELETE FROM ""NNM1"" WHERE ""Series"" BETWEEN 918001 AND 918003;
                DELETE FROM ""OBTQ"" WHERE ""ItemCode"" = 'V18-B'; DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'V18-B';
                INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Status"") VALUES (918045, 918045, 'O');
                INSERT INTO ""INC1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""ItemDesc"", ""WhsCode"", ""InvUoM"") VALUES (918045, 0, 'V18-I', 'V18 counted item', 'V18A', 'Y');
                INSERT INTO ""USR3"" (""UserLink"", ""PermId"", ""Permission"") VALUES (1, '218', '1') ON CONFLICT DO NOTHING;
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"", ""GroupCode"", ""Locked"") VALUES (918001, '59', 'V18S1', 1, 'N'), (918002, '59', 'V18S2', 1, 'Y'), (918003, '59', 'V18S3', 2, 'N');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""Status"") VALUES (918001, 'V18-B', 1, 'V18-B1', '0'), (918002, 'V18-B', 2, 'V18-B2', '1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('V18-B', 1, 'V18A', 918001, 5), ('V18-B', 2, 'V18A', 918002, 2);");
            // A45's item details, A3's common item form, A54's dimensions and line-fields forms.
            Assert.Equal("V18 counted item", Bound(PutJson("api/stockcounting/workflow/itemdetails?lineNum=0", ServiceHost.Header(("DocEntry", 918045), ("Quantity", 1))), "ItemName"));
            Assert.Equal("V18A", Bound(PutJson("api/common/workflows/addinventoryitemtolist", ServiceHost.Header(("WhsCode", "V18A"))), "WhsCode"));
            Assert.Equal("DIMENSIONS", Bound(PutJson("api/dimensions", "{}"), "WorkflowID"));
            Assert.Equal("1", Bound(Put("api/SAPLineAdditionalFields?key=V18&wmsLineNum=1", Doc(TransactionWMS.GoodsReceiptPO)), "WMSLineNum"));
            // A54's series: the open series of the groups the user may use.
            var series = JArray.Parse(Text(PutJson("api/documentseries/GetDocumentSeries", ServiceHost.Header(("TransactionWMS", (int)TransactionWMS.StockTransfer)))));
            // Keeping only names that start with V18 ignores every other series in the database.
            Assert.Equal(new[] { "V18S1" }, ServiceHost.Column(series, "SeriesName").Where(n => n.StartsWith("V18")).ToArray());
            // A15's batches of the item in the warehouse that the transaction may take (status 0), with their stock.
            var batches = JArray.Parse(Text(PutJson("api/BatchNumbers/GetBatchListForWhsAndItem", "{\"BusinessItems\":[" + ServiceHost.Header(("TransactionWMS", 0)) + ","
                + ServiceHost.Header(("ItemCode", "V18-B"), ("WhsCode", "V18A"), ("BinAbs", 0)) + "]}")));
            // Each batch is wrapped in its own array so Column gives its single value; OnHandQty
            // is parsed, so 5 reads as "5".
            Assert.Equal(new[] { "V18-B1/5" }, batches.Select(b => ServiceHost.Column(new JArray(b), "DistNumber")[0] + "/" + double.Parse(ServiceHost.Column(new JArray(b), "OnHandQty")[0])).ToArray());
        }

        /// A54: from the new receipt's view, two items scanned and the dimensions step saved on it (OcrCode1 only); the receipt, in a series the series list gives, posts both lines.
        [Fact]
        public void AReceiptWithDimensionsSetPostsBothLines()
        {
            // These inserts have no delete or ON CONFLICT guard, so they rely on EnsureCreated
            // giving a fresh database each run. User 1 gets permission 218, and series V54S is
            // open in group 1.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('V54-A', 'V54 a'), ('V54-B', 'V54 b');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('V54W', 'V54');
                INSERT INTO ""ODIM"" (""DimCode"", ""DimName"", ""DimDesc"", ""DimActive"") VALUES (1, 'Dimension 1', 'Dimension 1', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OOCR"" (""OcrCode"", ""OcrName"", ""DimCode"", ""Active"") VALUES ('V54-CC', 'V54 centre', 1, 'Y');
                INSERT INTO ""USR3"" (""UserLink"", ""PermId"", ""Permission"") VALUES (1, '218', '1') ON CONFLICT DO NOTHING;
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"", ""GroupCode"", ""Locked"") VALUES (954101, '20', 'V54S', 1, 'N');");
            // The steps below are scanner routes, so this test uses a token of its own that is
            // registered with a scanner.
            var token = ServiceHost.RegisterWithScanner();
            var client = ServiceHost.Client(token);
            string Send(HttpMethod method, string route, string body) => ServiceHost.Sent(client, method, route, body);
            // Returns the property itself, so assigning its Value edits the document in place.
            JToken Header(JToken item, string name) => item["Header"].First(p => (string)p["Name"] == name);
            // The new receipt's bound object becomes the working document, and header values are
            // appended as a user would type them. Remarks V54 is what the final query finds
            // through Comments.
            var doc = JObject.Parse(Text(client.GetAsync("api/workflows/NewGRPO?subMenuName=GoodsReceiptPOSubMenu").Result))["DataBinding"]["Object"];
            foreach (var typed in new[] { ("WhsCode", "V54W"), ("CardCode", "V54C"), ("Remarks", "V54") })
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = typed.Item1, Value = typed.Item2 }));
            foreach (var code in new[] { "V54-A", "V54-B" })
            {
                // Each scan sends the current document, whose lines grow with each round, and gets
                // back the item step's object.
                var item = JObject.Parse(Send(HttpMethod.Put, "api/GoodsReceiptPO/Scanner", "{\"ScannerData\":{\"RawData\":\"" + code + "\"},\"BusinessItem\":" + doc + "}"))["DataBinding"]["Object"];
                Header(item, "Quantity")["Value"] = 2;
                // The workflow merges the item, with quantity 2, into the document and returns the
                // new document, which replaces doc for the next scan.
                doc = JObject.Parse(Send(HttpMethod.Put, "api/GoodsReceiptPO/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
            }
            var dimensions = JObject.Parse(Send(HttpMethod.Put, "api/dimensions", doc.ToString()))["DataBinding"]["Object"];
            Header(dimensions, "OcrCode1")["Value"] = "V54-CC";
            // Only OcrCode1 is set, and the save call returns the document that carries the
            // dimensions.
            doc = JObject.Parse(Send(HttpMethod.Put, "api/dimensions/save", "{\"BusinessItems\":[" + doc + "," + dimensions + "]}"));
            var series = JArray.Parse(Send(HttpMethod.Put, "api/documentseries/GetDocumentSeries", doc.ToString())).First(s => ServiceHost.Column(new JArray(s), "SeriesName")[0] == "V54S");
            // The Series header must already exist in the document, or First throws.
            Header(doc, "Series")["Value"] = series["Header"].First(p => (string)p["Name"] == "Series")["Value"];
            Assert.Matches("Goods Receipt PO [0-9]+ successfully created", Send(HttpMethod.Post, "api/GoodsReceiptPO", doc.ToString()));
            // string_agg orders by item code and Quantity is cast to int, so two lines of 2 read
            // "V54-A 2;V54-B 2".
            Assert.Equal("V54-A 2;V54-B 2", TestDatabase.Scalar(@"SELECT string_agg(l.""ItemCode"" || ' ' || l.""Quantity""::int, ';' ORDER BY l.""ItemCode"")
                FROM ""PDN1"" l JOIN ""OPDN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Comments"" LIKE '%V54'"));
        }
    }
}
