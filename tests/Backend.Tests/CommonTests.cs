/*
 * Tests the common and general item endpoints that put scanned or typed items onto a document's
 * lines. Each test seeds items and stock, then sends a BusinessItems array whose first element is
 * the document and whose second is the step header, built with the statically imported Header
 * helper. Line values are read from Childs[0].Properties of the reply. Several tests feed the
 * document returned by one call back in as the document of the next call, so these cases also
 * check that a reply can be sent again as a request.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A57 common UI helpers (common: add item; general: process workflow, existing item selection).</summary>
    public class CommonTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        /// <summary>
        /// Unlike a null-returning lookup, First throws when no property has that Name, so a
        /// missing property fails the test at the lookup.
        /// </summary>
        private static string Value(JToken props, string name) => (string)props.First(p => (string)p["Name"] == name)["Value"];

        [Fact]
        public void SelectingAnExistingItemSetsItsLineOrRefusesMoreThanTheStock()
        {
            // 4 on hand in A57W is the limit that the two selections below test.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A57-I', 'A57 item');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A57-I', 'A57W', 4);");
            // The document has one order line with 10 ordered, 10 open and 0 taken, and the step
            // asks for qty of an item of type N. The raw response is returned so that a refusal's
            // text can be checked.
            HttpResponseMessage Select(double qty) => Client(Token.Value).PutAsync("api/general/selectExistingItem", new StringContent("{\"BusinessItems\":["
                + "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0}],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"WMSLineNum\",\"Value\":0},"
                + "{\"Name\":\"ItemCode\",\"Value\":\"A57-I\"},{\"Name\":\"Quantity\",\"Value\":0.0},{\"Name\":\"OpenQuantity\",\"Value\":10.0},{\"Name\":\"Ordered\",\"Value\":10.0}]}]}]},"
                + Header(("Type", "N"), ("ItemCode", "A57-I"), ("WhsCode", "A57W"), ("Quantity", qty), ("PreviousQuantity", 0.0), ("DistNumber", ""), ("WMSLineNum", 0)) + "]}", Encoding.UTF8, "application/json")).Result;

            // 5 is more than the 4 on hand, so the selection is refused.
            Assert.Contains("Not enough stock quantity", Select(5).Content.ReadAsStringAsync().Result);
            // 3 fits: the line takes quantity 3, its open quantity drops from 10 to 7, and it gets
            // the step's warehouse.
            var line = JToken.Parse(Select(3).Content.ReadAsStringAsync().Result)["Childs"][0]["Properties"][0]["Properties"];
            Assert.Equal(new[] { "3", "7", "A57W" }, new[] { Value(line, "Quantity"), Value(line, "OpenQuantity"), Value(line, "WhsCode") });
        }

        [Fact]
        public void ProcessWorkflowAddsTheScannedBatchToItsLineOrLeavesTheDocumentWhenSavingIsOff()
        {
            // The document line already has 1 of 3 open. The step scans batch A57-LOT for 2 with
            // bins and LPL off, and canSave is the only thing that differs between the two calls.
            JToken Process(bool canSave) => Put(Client(Token.Value), "api/general/processworkflow", "{\"BusinessItems\":[{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"A57-P\"}],"
                + "\"BusinessObject\":{\"Childs\":[]},\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"WMSLineNum\",\"Value\":0},{\"Name\":\"ItemCode\",\"Value\":\"A57-P\"},"
                + "{\"Name\":\"Quantity\",\"Value\":1.0},{\"Name\":\"OpenQuantity\",\"Value\":3.0}]}]}]}," + Header(("CanSave", canSave), ("ItemCode", "A57-P"), ("WMSLineNum", 0), ("BinEnabled", false),
                ("LplEnabled", false), ("Type", "BN"), ("Quantity", 2.0), ("WhsCode", "A57W"), ("BatchNumber", "A57-LOT"), ("SupplierBatch", "")) + "]}");
            var line = Process(true)["Childs"][0]["Properties"][0];
            // With saving on, 1 + 2 = 3, which reaches the open quantity of 3, and Completed reads
            // "1".
            Assert.Equal(new[] { "3", "1" }, new[] { Value(line["Properties"], "Quantity"), Value(line["Properties"], "Completed") });
            // The scanned batch is kept on the line under BatchNumbers with its DistNumber.
            Assert.Equal("A57-LOT", Value(line["BatchNumbers"][0]["Properties"], "DistNumber"));
            // With CanSave false, the document comes back as it was sent: same item, and line
            // quantity still 1.
            var untouched = Process(false);
            Assert.Equal(new[] { "A57-P", "1" }, new[] { Value(untouched["Header"], "ItemCode"), Value(untouched["Childs"][0]["Properties"][0]["Properties"], "Quantity") });
        }

        [Fact]
        public void AddItemPutsTheItemOnTheDocumentOrRefusesMoreThanTheStock()
        {
            // 4 on hand in A57W limits the add.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A57-A', 'A57 add');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A57-A', 'A57W', 4);");
            // The document carries only TransactionWMS 0 and no lines. The step has an item with
            // manage type N, no bin (BinAbs 0) and quantity qty.
            string Add(double qty) => Client(Token.Value).PutAsync("api/common/additem", new StringContent("{\"BusinessItems\":[" + Header(("TransactionWMS", 0)) + ","
                + Header(("ItemCode", "A57-A"), ("ItemName", "A57 add"), ("WhsCode", "A57W"), ("Quantity", qty), ("ManageType", "N"), ("DistNumber", ""), ("BinAbs", 0), ("UoM", "")) + "]}",
                Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            // 5 is more than the 4 on hand, so the add is refused.
            Assert.Contains("Not enough stock quantity", Add(5));
            // Adding 3 creates the document's first line, and the quantity sits on that line's
            // first sub line.
            var line = JToken.Parse(Add(3))["Childs"][0]["Properties"][0];
            Assert.Equal("A57-A", Value(line["Properties"], "ItemCode"));
            Assert.Equal("3", Value(line["SubLines"][0]["Properties"], "Quantity"));
        }

        /// The same item added twice (the document additem returned sent back with it): each line carries its own sub line.
        [Fact]
        public void TheSameItemAddedTwiceGetsItsSubLineOnItsOwnLine()
        {
            // 10 on hand covers both adds, 2 + 3.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A57-T', 'A57 twice');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A57-T', 'A57W', 10);");
            // Add takes the document as a string, so the reply of one call can be passed as the
            // document of the next.
            string Add(string doc, double qty) => Sent(Client(Token.Value), HttpMethod.Put, "api/common/additem", "{\"BusinessItems\":[" + doc + ","
                + Header(("ItemCode", "A57-T"), ("ItemName", "A57 twice"), ("WhsCode", "A57W"), ("Quantity", qty), ("ManageType", "N"), ("DistNumber", ""), ("BinAbs", 0), ("UoM", "")) + "]}");
            // The inner call returns a document with a line of 2, and the outer call adds 3 of the
            // same item to that document.
            var lines = JToken.Parse(Add(Add(Header(("TransactionWMS", 0)), 2), 3))["Childs"][0]["Properties"];
            // Each line's sub-line quantities are joined with "|". The expected result is two
            // lines reading "2" and "3", not one merged line of "2|3" or "5".
            Assert.Equal(new[] { "2", "3" }, lines.Select(l => string.Join("|", l["SubLines"].Select(s => Value(s["Properties"], "Quantity")))).ToArray());
        }

        /// A serial scanned onto an order line of 10 (api/general/selectExistingItem): one more on the line, one less open.
        [Fact]
        public void ASerialSelectedOntoItsLineLowersTheOpenQuantity()
        {
            // One serial number, A57-SN1, whose OSRN AbsEntry 957001 is the MdAbsEntry of its OSRQ
            // row, holding 1 in A57W.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A57-S', 'A57 serial');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (957001, 'A57-S', 1, 'A57-SN1');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('A57-S', 1, 'A57W', 957001, 1);");
            // The line has 10 ordered and 10 open with 0 taken. The step is of type S for 1, with
            // the serial as DistNumber.
            var line = JToken.Parse(Sent(Client(Token.Value), HttpMethod.Put, "api/general/selectExistingItem", "{\"BusinessItems\":["
                + "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0}],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"WMSLineNum\",\"Value\":0},"
                + "{\"Name\":\"ItemCode\",\"Value\":\"A57-S\"},{\"Name\":\"Quantity\",\"Value\":0.0},{\"Name\":\"OpenQuantity\",\"Value\":10.0},{\"Name\":\"Ordered\",\"Value\":10.0}]}]}]},"
                + Header(("Type", "S"), ("ItemCode", "A57-S"), ("WhsCode", "A57W"), ("Quantity", 1.0), ("PreviousQuantity", 0.0), ("DistNumber", "A57-SN1"), ("WMSLineNum", 0)) + "]}"))["Childs"][0]["Properties"][0]["Properties"];
            // 0 + 1 = 1 on the line and 10 − 1 = 9 still open.
            Assert.Equal(new[] { "1", "9" }, new[] { Value(line, "Quantity"), Value(line, "OpenQuantity") });
        }

        /// From the transfer request view, the add-item step (items/workflow/additem) with the item picked and 4 typed: additem puts a line of 4 on the document, processworkflow takes 4 more onto it (8, nothing open: "8/0").
        [Fact]
        public void TheAddItemStepsItemIsAddedAndProcessedOntoTheDocument()
        {
            // 9 on hand in A57V covers 4 + 4.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A57-N', 'A57 new');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A57-N', 'A57V', 9);");
            var client = Client(Token.Value);
            string Send(string route, string body) => Sent(client, System.Net.Http.HttpMethod.Put, route, body);
            // The document starts as the DataBinding.Object of a new transfer request workflow.
            var doc = JObject.Parse(client.GetAsync("api/workflows/NewTransferRequest?subMenuName=TransferRequestSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToString();
            // The additem step for warehouse A57V returns its own DataBinding.Object, whose
            // ItemCode and Quantity headers are filled in next.
            var step = JObject.Parse(Send("api/items/workflow/additem?whsCode=A57V&showQuantity=true", doc))["DataBinding"]["Object"];
            step["Header"].First(p => (string)p["Name"] == "ItemCode")["Value"] = "A57-N";
            step["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 4;
            // doc is replaced by the reply, so the processworkflow call below works on the
            // document that already has the line.
            doc = Send("api/common/additem", "{\"BusinessItems\":[" + doc + "," + step + "]}");
            Assert.Equal(new[] { "A57-N", "4" }, new[] { "ItemCode", "Quantity" }.Select(n => Value(JToken.Parse(doc)["Childs"][0]["Properties"][0]["Properties"], n)));
            // The same step of 4 is processed onto that line: 4 + 4 = 8, the last sub line holds
            // 4, and DisplayQty reads "8/0".
            var line = JToken.Parse(Send("api/general/processworkflow", "{\"BusinessItems\":[" + doc + "," + step + "]}"))["Childs"][0]["Properties"][0];
            Assert.Equal(new[] { "8", "4", "8/0" }, new[] { Value(line["Properties"], "Quantity"), Value(line["SubLines"].Last()["Properties"], "Quantity"), Value(line["Properties"], "DisplayQty") });
        }

        /// The common add-inventory-item step (common/workflows/addinventoryitemtolist) of a document without a bin: the item set on it, its quantity typed, additem puts it on the document.
        [Fact]
        public void TheCommonAddInventoryItemStepsItemIsAddedToTheDocument()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A57-C', 'A57 common');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A57-C', 'A57U', 5);");
            var client = Client(Token.Value);
            string Send(string route, string body) => Sent(client, System.Net.Http.HttpMethod.Put, route, body);
            // The document is only a header naming warehouse A57U.
            var doc = Header(("TransactionWMS", 0), ("WhsCode", "A57U"));
            var step = JObject.Parse(Send("api/common/workflows/addinventoryitemtolist", doc))["DataBinding"]["Object"];
            step["Header"].First(p => (string)p["Name"] == "ItemCode")["Value"] = "A57-C";
            // The step is replaced by the reply of setadditemdata, and Quantity is typed on that
            // returned step.
            step = JObject.Parse(Send("api/common/setadditemdata?itemCode=A57-C", step.ToString()));
            step["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
            // 2 is within the 5 on hand, so the item is added, with 2 on the first sub line.
            var line = JToken.Parse(Send("api/common/additem", "{\"BusinessItems\":[" + doc + "," + step + "]}"))["Childs"][0]["Properties"][0];
            Assert.Equal(new[] { "A57-C", "2" }, new[] { Value(line["Properties"], "ItemCode"), Value(line["SubLines"][0]["Properties"], "Quantity") });
        }
    }
}
