/*
 * Pick-and-pack routes are tested end to end against the test database. Each test seeds order,
 * pick-list, stock and bin rows with raw PostgreSQL, calls the routes over HTTP, and checks both
 * the response text and the "PickQtty" (and in one test "PickStatus") values written to "PKL1". In
 * the scanner tests the calls are chained: one response becomes the next request's BusinessItem,
 * so the order of calls matters and one client keeps the session for the whole test.
 * BatchPickList, Scan and PickPlainAndBatch are internal static, so other test classes in the
 * assembly can call them. InSalesUnitsOfSix inserts a configuration row and removes it in a
 * finally block.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLia.Connection;
using OpenNETCF.IoC;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A29_ReleasedPickListsOfACustomerComeAsOneListWithTheirBins()
        {
            // The returned entry is reused as the key of the bin, the order and the "PKL2" row
            // below, which ties the bin 'PPJW1-A1' and the order for customer 'PPJ-C1' to this
            // pick list.
            int abs = PickAndPackTests.PickList("PPJ-I1", "PPJW1");
            // Bins are switched on for the warehouse, and the "PKL2" row places the 5 released
            // units of 'PPJ-I1' in the new bin, so the line can report a bin code.
            TestDatabase.Execute($@"UPDATE ""OWHS"" SET ""BinActivat"" = 'Y' WHERE ""WhsCode"" = 'PPJW1';
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES ({abs}, 'PPJW1-A1', 'PPJW1');
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES ({abs}, {abs}, 17, 'PPJ-C1');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"") VALUES ({abs}, 0, 17, 'PPJ-I1', 5, 5, 5, 'PPJW1');
                INSERT INTO ""PKL2"" (""AbsEntry"", ""PickEntry"", ""Pkl2LinNum"", ""ItemCode"", ""BinAbs"", ""RelQtty"") VALUES ({abs}, 0, 0, 'PPJ-I1', {abs}, 5);");
            // The CardCode header selects the customer, so only pick lists whose order has
            // CardCode 'PPJ-C1' are expected.
            var ok = Send("api/PickAndPack/picklists/all", Header(("TransactionWMS", (int)TransactionWMS.PickAndPack), ("CardCode", "PPJ-C1")));
            Assert.True(HttpStatusCode.OK == ok.StatusCode, ok.Content.ReadAsStringAsync().Result);
            // Childs[0].Properties[0] is the first pick line, which must carry both the item code
            // and the bin code seeded above.
            var line = JObject.Parse(ok.Content.ReadAsStringAsync().Result).SelectToken("Childs[0].Properties[0]").ToString();
            Assert.Contains("PPJ-I1", line);
            Assert.Contains("PPJW1-A1", line);

            // The details route takes the pick list entry in the path and must give the same bin
            // on its first line.
            var details = Send($"api/pickandpack/picklists/details/{abs}", Header(("TransactionWMS", (int)TransactionWMS.PickAndPack)));
            Assert.True(HttpStatusCode.OK == details.StatusCode, details.Content.ReadAsStringAsync().Result);
            Assert.Contains("PPJW1-A1", JObject.Parse(details.Content.ReadAsStringAsync().Result).SelectToken("Childs[0].Properties[0]").ToString());

            // The pick list scanned by its number; the transaction type comes back from the client as a number.
            var scanned = Send("api/PickAndPAck/ScanPickList", "{\"ScannerData\":{\"RawData\":\"" + abs + "\"},\"BusinessItem\":" + Header(("TransactionWMS", (int)TransactionWMS.PickAndPack)) + "}");
            // The status is compared with the body as the message, so a failure shows the server's
            // answer.
            Assert.True(HttpStatusCode.OK == scanned.StatusCode, scanned.Content.ReadAsStringAsync().Result);
            Assert.Contains("PPJW1-A1", JObject.Parse(scanned.Content.ReadAsStringAsync().Result).SelectToken("Childs[0].Properties[0]").ToString());

            // A customer with no orders gives a non-OK status with the empty-list message, not an
            // empty list.
            var none = Send("api/PickAndPack/picklists/all", Header(("TransactionWMS", (int)TransactionWMS.PickAndPack), ("CardCode", "PPJ-NOBODY")));
            Assert.NotEqual(HttpStatusCode.OK, none.StatusCode);
            Assert.Contains("Pick List is empty", none.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A29_PostingAPickListBooksThePickedQuantityOnItsLines()
        {
            // A separate item and warehouse keep this test's pick list apart from the other tests.
            int abs = PickAndPackTests.PickList("PPJ-I3", "PPJW3");
            // Header(...) returns a JSON object, so its closing brace is trimmed and Childs is
            // appended inside it. The Header array of a second Header(...) call becomes the line's
            // Properties, and one SubLine carries Quantity 3.0, which is the value checked in
            // "PKL1".
            string Body(int docEntry) => "{\"BusinessItems\":[" + Header(("DocEntry", docEntry.ToString())).TrimEnd('}') + ",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":"
                + JObject.Parse(Header(("Type", "None"), ("PickLineNum", 0), ("ItemCode", "PPJ-I3"), ("WhsCode", "PPJW3"), ("UoM", "")))["Header"]
                + ",\"SubLines\":[{\"Properties\":[{\"Name\":\"Quantity\",\"Value\":3.0}]}]}]}]}]}";
            // Each post registers a new token and disposes its client afterwards, so no scanner
            // session is shared with other calls.
            HttpResponseMessage Post(string json)
            {
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                    return client.PostAsync("api/PickAndPack", new StringContent(json, Encoding.UTF8, "application/json")).Result;
            }

            // The body carries the pick list entry as DocEntry, which ties the posted line to the
            // "PKL1" row of that list.
            var posted = Post(Body(abs));
            Assert.True(posted.IsSuccessStatusCode, posted.Content.ReadAsStringAsync().Result);
            // 3 is expected because the single SubLine carried 3.0.
            Assert.Equal(3m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
        }

        [Fact]
        public void A29_APickedQuantityIsBookedOnThePickListAndTheLineRefilled()
        {
            // The document and the picked line are built as BusinessItem objects here instead of
            // being read from a scan response.
            int abs = PickAndPackTests.PickList("PPJ-I4", "PPJW4");
            var doc = new BusinessItem();
            // Empty area code and empty bins not allowed are the document settings sent with every
            // update.
            doc["DocEntry"] = abs; doc["EnableAreaCode"] = ""; doc["AllowPickListWithEmptyBinLocations"] = false;
            var docLine = new SubBusinessItemContainer();
            foreach (var (name, value) in new (string, object)[] { ("WMSLineNum", 1), ("PickAbsEntry", abs), ("PickLineNum", 0), ("ItemCode", "PPJ-I4"), ("WhsCode", "PPJW4"), ("Type", "None"), ("UoM", ""),
                ("Quantity", 0d), ("OpenQuantity", 5d), ("Ordered", 5d), ("NumPerMsr", 1d), ("BaseDocEntry", abs), ("BaseDocLineNum", 0), ("BaseDocumentType", 17), ("PKL2BinAbs", 0), ("MngMethod", "A"), ("IssuePriBy", 0) })
                docLine[name] = value;
            doc.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { docLine } });
            // The second item is the line the user edited: 2 picked over a previous 0, against a
            // stock of 10.
            var line = new BusinessItem();
            foreach (var (name, value) in new (string, object)[] { ("ItemCode", "PPJ-I4"), ("WhsCode", "PPJW4"), ("WMSLineNum", 1), ("Type", "None"), ("Quantity", 2d), ("PreviousQuantity", 0d), ("DistNumber", ""), ("BinEnabled", false), ("BinAbsEntry", -1), ("StockQuantity", 10d) })
                line[name] = value;
            // The document comes first and the edited line second in BusinessItems; the same two
            // objects are sent again after the line is changed.
            string Update() => Send("api/pickandpack/updatepicklist", JsonConvert.SerializeObject(new { BusinessItems = new[] { doc, line } })).Content.ReadAsStringAsync().Result;

            string text = Update();
            // 2 is booked on the pick list line.
            Assert.Equal(2m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
            // The answer shows picked over open, here 2 of 5.
            Assert.Contains("2/5", text);
            // Now 14 is asked over a previous 2, with bins on, against a stock of 10.
            line["PreviousQuantity"] = 2d; line["Quantity"] = 14d; line["BinEnabled"] = true;
            // The update is refused with the stock limit of 10 in its message.
            Assert.Contains("Cannot pick more than 10", Update());
            // The refused update leaves the booked 2 unchanged.
            Assert.Equal(2m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
        }

        [Fact]
        public void A29_TheScannedOrListedPickListIsPostedAsReturned()
        {
            // ON CONFLICT DO NOTHING lets the items and the warehouse already exist. The order and
            // pick list rows use fixed key 92901, with 12 bolts on PickEntry 0 and 7 nuts on
            // PickEntry 1.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PK-BOLT', 'Bolt'), ('PK-NUT', 'Nut') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('WPK', 'W WPK') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('PK-BOLT', 'WPK', 50), ('PK-NUT', 'WPK', 40);
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (92901, 92901, 17, 'CUST-ALFA');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"") VALUES
                    (92901, 0, 17, 'PK-BOLT', 12, 12, 12, 'WPK'), (92901, 1, 17, 'PK-NUT', 7, 7, 7, 'WPK');
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"", ""Status"") VALUES (92901, '', 'R');
                INSERT INTO ""PKL1"" (""AbsEntry"", ""PickEntry"", ""OrderEntry"", ""OrderLine"", ""BaseObject"", ""RelQtty"") VALUES (92901, 0, 92901, 0, 17, 12), (92901, 1, 92901, 1, 17, 7);");
            // A token whose session has the terminal's barcode decoder, as the login sets it.
            var token = ServiceHost.RegisterWithScanner();
            // One client, and so one token and session, is used for every call in this test, which
            // lets the scans build on each other.
            var client = ServiceHost.Client(token);
            // Asserts the expected status with the body as the failure message and returns the
            // body for the next call.
            string Answer(HttpResponseMessage res, HttpStatusCode status)
            {
                string text = res.Content.ReadAsStringAsync().Result;
                Assert.True(status == res.StatusCode, text);
                return text;
            }
            // Gives each line of the list one SubLine quantity, chosen by its ItemCode, posts the
            // list, and reads back the booked quantities.
            string Posted(string item, double bolt, double nut)
            {
                var doc = JObject.Parse(item);
                // The number is concatenated before ".0", so whole values such as 5 become 5.0 in
                // the JSON.
                foreach (var line in doc.SelectToken("Childs[0].Properties"))
                    line["SubLines"] = JArray.Parse("[{\"Properties\":[{\"Name\":\"Quantity\",\"Value\":" + ((string)line.SelectToken("Properties[?(@.Name=='ItemCode')].Value") == "PK-BOLT" ? bolt : nut) + ".0}]}]");
                // A post is expected to answer 201 Created.
                Answer(client.PostAsync("api/PickAndPack", new StringContent("{\"BusinessItems\":[" + doc.ToString(Formatting.None) + "]}", Encoding.UTF8, "application/json")).Result, HttpStatusCode.Created);
                // string_agg ordered by "PickEntry" puts the bolt (entry 0) before the nut (entry
                // 1), giving for example "5,7".
                return (string)TestDatabase.Scalar(@"SELECT string_agg(""PickQtty""::int::text, ',' ORDER BY ""PickEntry"") FROM ""PKL1"" WHERE ""AbsEntry"" = 92901");
            }
            HttpResponseMessage Put(string route, string json) => client.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;

            // Scanning the pick list number returns the list that later calls use as their
            // BusinessItem.
            string scanned = Answer(Put("api/PickAndPAck/ScanPickList", "{\"ScannerData\":{\"RawData\":\"92901\"},\"BusinessItem\":" + Header(("TransactionWMS", (int)TransactionWMS.PickAndPack)) + "}"), HttpStatusCode.OK);
            // Scanning the nut item against the list must succeed; its answer is not used, and the
            // scanned list is what gets posted.
            Answer(Put("api/pickandpack/scanner", "{\"ScannerData\":{\"RawData\":\"PK-NUT\"},\"BusinessItem\":" + scanned + "}"), HttpStatusCode.OK);
            // Posting 5 bolts and 7 nuts books "5,7".
            Assert.Equal("5,7", Posted(scanned, 5, 7));

            // The list opened through the details route can be posted as well. Its result, "4,6"
            // after the earlier "5,7", shows the posted quantities are what is read back, not
            // added to the earlier ones.
            string listed = Answer(Put("api/pickandpack/picklists/details/92901", Header(("TransactionWMS", (int)TransactionWMS.PickAndPack))), HttpStatusCode.OK);
            Assert.Equal("4,6", Posted(listed, 4, 6));
        }

        /// A released pick list (abs) on an order of a plain item (12) and a batch item (7, its batch abs with 20 in stock) in a warehouse without bins.
        internal static void BatchPickList(int abs, string plain, string batchItem, string whs)
        {
            // The pick list entry is reused as the batch key (OBTN AbsEntry, OBTQ MdAbsEntry), the
            // order entry and the CardCode suffix. Item and warehouse inserts have no ON CONFLICT,
            // so each caller must pass new codes.
            TestDatabase.Execute($@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('{plain}', 'Plain', 'N'), ('{batchItem}', 'Batch', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('{whs}', 'W {whs}');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('{plain}', '{whs}', 50), ('{batchItem}', '{whs}', 20);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES ({abs}, '{batchItem}', 1, '{batchItem}-A1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('{batchItem}', 1, '{whs}', {abs}, 20);
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES ({abs}, {abs}, 17, 'PPJ-C{abs}');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"") VALUES
                    ({abs}, 0, 17, '{plain}', 12, 12, 12, '{whs}'), ({abs}, 1, 17, '{batchItem}', 7, 7, 7, '{whs}');
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"", ""Status"") VALUES ({abs}, '', 'R');
                INSERT INTO ""PKL1"" (""AbsEntry"", ""PickEntry"", ""OrderEntry"", ""OrderLine"", ""BaseObject"", ""RelQtty"") VALUES ({abs}, 0, {abs}, 0, 17, 12), ({abs}, 1, {abs}, 1, 17, 7);");
        }

        /// <summary>
        /// The raw text goes in both RawData and ScannerValue, wrapped around the item being
        /// scanned into.
        /// </summary>
        internal static string Scan(string raw, string item) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + item + "}";

        /// The list after the user picks 5 of the plain item (scanner, its step, 5 typed) and 7 of the batch item by its batch, as each route answers.
        internal static string PickPlainAndBatch(HttpClient client, string list, string plain, string batchItem)
        {
            // Wraps two items as one BusinessItems array, with the list first and the line second,
            // as updatepicklist and pickbatchscan take them.
            string Two(string first, string second) => "{\"BusinessItems\":[" + first + "," + second + "]}";
            // Sets the value of the Quantity property in the item's Header and returns the item as
            // compact JSON.
            string Typed(string item, double quantity)
            {
                var typed = JObject.Parse(item);
                typed.SelectToken("Header[?(@.Name=='Quantity')]")["Value"] = quantity;
                return typed.ToString(Formatting.None);
            }
            // Scans an item code into the current list and returns the line the scanner answers
            // under DataBinding.Object.
            string Step(string scanned) => JObject.Parse(Sent(client, HttpMethod.Put, "api/pickandpack/scanner", Scan(scanned, list))).SelectToken("DataBinding.Object").ToString(Formatting.None);
            // The plain item is scanned, 5 is typed, and the list from that update replaces the
            // old one.
            list = Sent(client, HttpMethod.Put, "api/pickandpack/updatepicklist", Two(list, Typed(Step(plain), 5)));
            // The batch line from the scanner is sent with the updated list as PlaceHolder. The
            // scanned text "{batchItem}-A1" matches the DistNumber that BatchPickList seeded.
            string batch = Sent(client, HttpMethod.Put, "api/pickandpack/pickbatchscan", "{\"ScannerData\":{\"RawData\":\"" + batchItem + "-A1\",\"ScannerValue\":\"" + batchItem + "-A1\"},\"PlaceHolder\":" + Two(list, Step(batchItem)) + "}");
            // Returns the list as it stands after 7 of the batch line are typed and updated.
            return Sent(client, HttpMethod.Put, "api/pickandpack/updatepicklist", Two(list, Typed(batch, 7)));
        }

        [Fact]
        public void A29_ABatchLinePickedByItsBatchIsPostedWithItAsReturned()
        {
            // Entry 92911 is the key of the batch, the order and the pick list.
            BatchPickList(92911, "P29-BOLT", "P29-LOT", "W29B");
            var client = Client(RegisterWithScanner());
            // Each pick line reads as its picked quantity and status, in "PickEntry" order.
            string Pkl1() => (string)TestDatabase.Scalar(@"SELECT string_agg(""PickQtty""::int || ' ' || ""PickStatus"", ',' ORDER BY ""PickEntry"") FROM ""PKL1"" WHERE ""AbsEntry"" = 92911");

            string list = Sent(client, HttpMethod.Put, "api/PickAndPAck/ScanPickList", Scan("92911", Header(("TransactionWMS", (int)TransactionWMS.PickAndPack))));
            list = PickPlainAndBatch(client, list, "P29-BOLT", "P29-LOT");
            // The pick updates alone book 5 of the 12 plain units and 7 of the 7 batch units, with
            // the status letters "P" and "Y".
            Assert.Equal("5 P,7 Y", Pkl1());
            // The list posted is the one PickPlainAndBatch returned.
            Sent(client, HttpMethod.Post, "api/PickAndPack", "{\"BusinessItems\":[" + list + "]}");
            // Posting leaves the booked quantities unchanged and does not add them again.
            Assert.Equal("5 P,7 Y", Pkl1());
            // One "IBT1" row with "BaseType" 156 and this entry must hold the batch item, its
            // warehouse, batch P29-LOT-A1 and 7.
            Assert.Equal("P29-LOT W29B P29-LOT-A1 7", TestDatabase.Scalar(@"SELECT ""ItemCode"" || ' ' || ""WhsCode"" || ' ' || ""BatchNum"" || ' ' || ""Quantity""::int FROM ""IBT1"" WHERE ""BaseType"" = 156 AND ""DocEntry"" = 92911"));
            // Reopened, each line reads what is picked of what was released.
            var reopened = JObject.Parse(Sent(client, HttpMethod.Put, "api/pickandpack/picklists/details/92911", Header(("TransactionWMS", (int)TransactionWMS.PickAndPack))));
            // The values are sorted so the check does not depend on line order: "5/12" comes
            // before "7/7".
            Assert.Equal(new[] { "5/12", "7/7" }, reopened.SelectTokens("Childs[0].Properties[*].Properties[?(@.Name=='DisplayQty')].Value").Select(v => (string)v).OrderBy(v => v));
        }

        /// <summary>
        /// A pick list of one order line in boxes of six (2 open, 12 released) with DeliveryUseSalesUoMFromBaseDocument on: the
        /// list is scanned, then the box, and the quantity typed; run gets the client, the list and that line.
        /// </summary>
        private void InSalesUnitsOfSix(int entry, string itemCode, string whsCode, double typed, System.Action<HttpClient, string, JToken> run)
        {
            // The order line has 2 open boxes ("OpenQty") and 12 units open in stock units
            // ("OpenInvQty"), at 6 per box, with 12 released on the pick list. 60 on hand is 10
            // boxes.
            TestDatabase.Execute($@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('{itemCode}', 'Box of six', 'Pc');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('{whsCode}', 'W {whsCode}');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('{itemCode}', '{whsCode}', 60);
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES ({entry}, {entry}, 17, 'PPJ-C{entry}');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"", ""NumPerMsr"", ""unitMsr"", ""UseBaseUn"")
                    VALUES ({entry}, 0, 17, '{itemCode}', 2, 2, 12, '{whsCode}', 6, 'Box', 'N');
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"", ""Status"") VALUES ({entry}, '', 'R');
                INSERT INTO ""PKL1"" (""AbsEntry"", ""PickEntry"", ""OrderEntry"", ""OrderLine"", ""BaseObject"", ""RelQtty"") VALUES ({entry}, 0, {entry}, 0, 17, 12);
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('DeliveryUseSalesUoMFromBaseDocument', 'DeliveryUseSalesUoMFromBaseDocument', 'Y');");
            // The connection is looked up by the token header of the new client, so the reader
            // below is removed for this test's session.
            var client = Client(RegisterWithScanner());
            // The token from the client's default headers selects the connection used by this
            // test's requests.
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(client.DefaultRequestHeaders.GetValues("token").First());
            // RemoveCustomConfigurationReader is called after the configuration row is inserted
            // and again after it is deleted, so both changes to the row are followed by the call.
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            // The finally block below runs even if an assertion in run fails, so the configuration
            // row never leaks into other tests.
            try
            {
                // The pick list is scanned by its entry number and then the item code, as at a
                // terminal.
                string list = Sent(client, HttpMethod.Put, "api/PickAndPAck/ScanPickList", Scan(entry.ToString(), Header(("TransactionWMS", (int)TransactionWMS.PickAndPack))));
                // The scanner's answer under DataBinding.Object is the line whose Quantity gets
                // the typed boxes.
                var line = JObject.Parse(Sent(client, HttpMethod.Put, "api/pickandpack/scanner", Scan(itemCode, list))).SelectToken("DataBinding.Object");
                // The typed value is in boxes, for example 3 boxes are 18 units at 6 per box.
                line.SelectToken("Header[?(@.Name=='Quantity')]")["Value"] = typed;
                // run gets the client, the scanned list and the typed line to send as it needs.
                run(client, list, line);
            }
            finally
            {
                // The row is deleted before the reader is removed again.
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'DeliveryUseSalesUoMFromBaseDocument'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
        }

        [Fact]
        public void A29_ALineInSalesUnitsOfSixIsNotPickedBeyondItsOpenUnits()
        {
            // The list in boxes of six (2 open), the box scanned, and 3 boxes typed.
            InSalesUnitsOfSix(92921, "P29-BOX", "W29X", 3d, (client, list, line) =>
            {
                // 3 typed boxes exceed the 2 open boxes of the line.
                var picked = client.PutAsync("api/pickandpack/updatepicklist", new StringContent("{\"BusinessItems\":[" + list + "," + line.ToString(Formatting.None) + "]}", Encoding.UTF8, "application/json")).Result;
                // The update is refused with the pick limit message.
                Assert.Contains("Cannot pick more than", picked.Content.ReadAsStringAsync().Result);
                // Nothing is booked on the pick list line after the refusal.
                Assert.Equal(0m, TestDatabase.Scalar(@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = 92921"));
            });
        }

        [Fact]
        public void A29_ALineInSalesUnitsOfSixIsPostedWithThePickedQuantityAsBooked()
        {
            // Reads the single pick line's booked quantity.
            object Picked() => TestDatabase.Scalar(@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = 92922");
            // One case picked, and the list as the pick answers it posted: the pick list keeps what the pick booked.
            InSalesUnitsOfSix(92922, "P29-CASE", "W29Y", 1d, (client, list, line) =>
            {
                // The list returned by the update, not the scanned one, is what gets posted.
                list = Sent(client, HttpMethod.Put, "api/pickandpack/updatepicklist", "{\"BusinessItems\":[" + list + "," + line.ToString(Formatting.None) + "]}");
                // Whatever the pick booked is kept, so the check does not depend on how boxes are
                // converted to units.
                var booked = Picked();
                // Posting must leave the booked value unchanged.
                Sent(client, HttpMethod.Post, "api/PickAndPack", "{\"BusinessItems\":[" + list + "]}");
                Assert.Equal(booked, Picked());
            });
        }

        [Fact]
        public void A29_ALineInSalesUnitsOfSixEditedShowsItsStockInBoxes()
        {
            // 60 on hand are 10 boxes; with the 2 boxes released on the line, 12 boxes can be picked.
            InSalesUnitsOfSix(92923, "P29-CRATE", "W29Z", 1d, (client, list, line) =>
            {
                // The list and the edited line are sent in the same order as for updatepicklist,
                // and wmsLineNum=0 goes in the query string.
                var edited = JObject.Parse(Sent(client, HttpMethod.Put, "api/pickandpack/EditPickListsNone?wmsLineNum=0", "{\"BusinessItems\":[" + list + "," + line.ToString(Formatting.None) + "]}"));
                // The stock comes back in boxes, not in the 60 units on hand.
                Assert.Equal(12d, (double)edited.SelectToken("Header[?(@.Name=='StockQuantity')].Value"));
            });
        }
    }
}
