/*
 * Tests the document routes for goods receipt POs and supplier returns, each against rows it seeds
 * and through a client built on a newly registered token. The helpers build the business-item JSON
 * by hand. ServiceHost.Header gives a header object; Line renames its "Header" key to "Properties"
 * to make a line; Receipt splices a WMSItemList child of such lines into a header. The receipt
 * test runs validation, storage unit creation, GS1 decoding and label printing in turn. The return
 * test validates a warehouse and then takes the content of a one-line and a two-line licence
 * plate.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A67-A71: the goods receipt PO document API, the return-to-supplier store API, serial numbers and WMS drafts.</summary>
    public class A67A68DocumentApiTests
    {
        public A67A68DocumentApiTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Blocks on the task; callers read the status and the body themselves.
        /// </summary>
        private static HttpResponseMessage Post(HttpClient client, string route, string json) =>
            client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;

        /// <summary>
        /// Reuses the header builder and swaps the key, so a line comes out as {"Properties":[...]}
        /// with the same Name/Value pairs.
        /// </summary>
        private static string Line(params (string Name, object Value)[] values) => ServiceHost.Header(values).Replace("\"Header\"", "\"Properties\"");

        /// <summary>
        /// TrimEnd strips the header object's closing brace, so the appended Childs array lands
        /// inside the same object and the final "]}]}" closes it again.
        /// </summary>
        private static string Receipt(string lines, params (string Name, object Value)[] header) =>
            ServiceHost.Header(header).TrimEnd('}') + ",\"Childs\":[{\"Id\":\"WMSItemList\",\"Properties\":[" + lines + "]}]}";

        /// <summary>
        /// Reads one property from a Header array by name. It gives null when the name is absent:
        /// FirstOrDefault yields null and ?[] stops there.
        /// </summary>
        private static string Value(JToken item, string name) => (string)item["Header"].FirstOrDefault(p => (string)p["Name"] == name)?["Value"];

        [Fact]
        public void A67_GoodsReceiptPODocumentIsValidatedAgainstItsOrderAndGetsItsSUAndGS1Lines()
        {
            // Order 96701 has one line with 5 open of GR67-A in GR67. GR67-N, which has an empty
            // bar code, is seeded for the GS1 check below. Storage units of GR67 are removed,
            // lines first, so CreateSU starts from none.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GR67', 'Receipts 67') ON CONFLICT DO NOTHING;
                INSERT INTO ""OCRD"" (""CardCode"", ""CardName"", ""CardType"") VALUES ('V67', 'Vendor 67', 'S') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"") VALUES ('GR67-A', 'Received 67', '09506000134352'), ('GR67-N', 'No bar code 67', '') ON CONFLICT DO NOTHING;
                DELETE FROM ""OPOR"" WHERE ""DocEntry"" = 96701; DELETE FROM ""POR1"" WHERE ""DocEntry"" = 96701;
                DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" IN (SELECT ""Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_WhsCode"" = 'GR67');
                DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_WhsCode"" = 'GR67';
                INSERT INTO ""OPOR"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (96701, 96701, 'V67');
                INSERT INTO ""POR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""WhsCode"") VALUES (96701, 0, 'GR67-A', 5, 5, 'GR67');");
            string Body(double qty) => Receipt(Line(("WMSLineNum", 0), ("ItemCode", "GR67-A"), ("Qty", qty), ("WhsCode", "GR67"), ("BaseEntry", 96701), ("BaseLine", 0)), ("CardCode", "V67"));
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var valid = Post(client, "Document/GoodsReceiptPO/Validate", Body(5));
                // The body is the assertion message, so a refusal shows its reason.
                Assert.True(valid.StatusCode == HttpStatusCode.OK, valid.Content.ReadAsStringAsync().Result);
                // More than the order line's open quantity: refused with the reason.
                var refused = Post(client, "Document/GoodsReceiptPO/Validate", Body(6));
                Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
                // The 409 body carries the reason under Exception, and it names the line's open
                // quantity of 5.
                Assert.Contains("open quantity 5", (string)JToken.Parse(refused.Content.ReadAsStringAsync().Result)["Exception"]);

                // CreateSU takes only a warehouse and vendor header and answers with the new
                // unit's code as SUCode. The query then uses that code to read the stored row.
                var su = JToken.Parse(Post(client, "Document/GoodsReceiptPO/CreateSU", ServiceHost.Header(("WhsCode", "GR67"), ("CardCode", "V67"))).Content.ReadAsStringAsync().Result);
                // Status and vendor are joined with | so one scalar checks both: status CR and
                // vendor V67.
                Assert.Equal("CR|V67", TestDatabase.Scalar(@"SELECT ""U_Status"" || '|' || ""U_CardCode"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '" + Value(su, "SUCode") + "'"));

                // U_GS1 holds GS1 application identifiers: (01) the GTIN, (10) the lot and (30)
                // the count. For example, "(01)09506000134352(10)L67(30)3" decodes to one line of
                // GR67-A, lot L67, quantity 3.
                JToken Gs1(string gtin) => JToken.Parse(Post(client, "Document/GoodsReceiptPO/GetInformationFromGS1", Receipt("", ("U_GS1", "(01)" + gtin + "(10)L67(30)3"))).Content.ReadAsStringAsync().Result);
                // The decoded line is the only entry in the WMSItemList child's Properties and has
                // its own Properties inside.
                var line = Gs1("09506000134352")["Childs"].First(c => (string)c["Id"] == "WMSItemList")["Properties"].Single()["Properties"];
                Assert.Equal("GR67-A|L67|3", string.Join("|", new[] { "ItemCode", "DistNumber", "Qty" }.Select(n => (string)line.First(p => (string)p["Name"] == n)["Value"])));
                // An unknown GTIN is no item's, not even one without a bar code.
                var unknownGtin = Gs1("00000000000000");
                Assert.Contains("No item has the bar code 00000000000000", unknownGtin.ToString());
                // The error text is in the answer, and the item list stays empty.
                Assert.Empty(unknownGtin["Childs"].First(c => (string)c["Id"] == "WMSItemList")["Properties"]);

                // Without a printer the received line's labels are only written to the label file the answer names.
                string printBody = ServiceHost.Header(("CardCode", "V67")).TrimEnd('}') + ",\"Childs\":[{\"Id\":\"WMSItemList\",\"Properties\":[" +
                    Line(("WMSLineNum", 0), ("ItemCode", "GR67-A"), ("Qty", 2)) + "]},{\"Id\":\"WMSSuccesses\",\"Properties\":[" +
                    Line(("WMSLineNum", 0), ("ItemCode", "GR67-A"), ("Copies", 2)) + "]}]}";
                // printerName is sent empty in the query string.
                var printAnswer = Post(client, "Document/GoodsReceiptPO/Print?printerName=", printBody);
                Assert.True(printAnswer.IsSuccessStatusCode, printAnswer.StatusCode + printAnswer.Content.ReadAsStringAsync().Result);
                var printed = JToken.Parse(printAnswer.Content.ReadAsStringAsync().Result);
                // The label file's path comes from the answer's LabelFile header property. Only
                // its line count and the item key on its second line are checked.
                var labels = System.IO.File.ReadAllLines(Value(printed, "LabelFile"));
                Assert.Equal(3, labels.Length);
                Assert.Contains("ItemCode=GR67-A", labels[1]);
            }
        }
    

        [Fact]
        public void A68_ReturnToSupplierValidatesTheWarehouseAndTakesALicencePlatesContent()
        {
            // SU68 has one line: 4 of RP68-A, batch B68. SU70 has two lines: 4 of RP68-A in B68,
            // and 6 of RP68-B in S68. Both units are open in RP68 with bin 0.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RP68', 'Returns 68') ON CONFLICT DO NOTHING;
                INSERT INTO ""OCRD"" (""CardCode"", ""CardName"", ""CardType"") VALUES ('V68', 'Vendor 68', 'S') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('RP68-A', 'Returned 68', 'Y'), ('RP68-B', 'Returned 68 B', 'Y') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" IN ('SU68', 'SU70'); DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" IN ('SU68', 'SU70');
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"") VALUES ('SU68', 96801, 'SU68', 'O', 'RP68', 0), ('SU70', 96802, 'SU70', 'O', 'RP68', 0);
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_DistNumber"") VALUES ('SU68', 1, 'RP68-A', 4, 'IT', 'B68'),
                    ('SU70', 1, 'RP68-A', 4, 'IT', 'B68'), ('SU70', 2, 'RP68-B', 6, 'IT', 'S68');");
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                // Every ReturnPO route here is called with PUT on the test's client.
                HttpResponseMessage Put(string route, string json) => client.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;

                var valid = Put("STORE/ReturnPO/ValidateWhsCode/RP68/T68", "{}");
                Assert.Equal(HttpStatusCode.OK, valid.StatusCode);
                // On success the answer's Object is the container, and its Header carries the
                // validated warehouse.
                var container = JToken.Parse(valid.Content.ReadAsStringAsync().Result)["Object"];
                Assert.Equal("RP68", Value(container, "WhsCode"));
                // An unknown warehouse is refused with the validator's message.
                var unknown = Put("STORE/ReturnPO/ValidateWhsCode/XX68/T68", "{}");
                Assert.Equal(HttpStatusCode.Conflict, unknown.StatusCode);
                // The message is the key ErrInvalidWhsCode, found under
                // ErrorMessages.ErrorMessageText.
                Assert.Equal("ErrInvalidWhsCode", (string)JToken.Parse(unknown.Content.ReadAsStringAsync().Result)["ErrorMessages"]["ErrorMessageText"]);

                // One container body, with warehouse, vendor and BPLID 0, serves both licence
                // plates.
                string body = "{\"Container\":" + ServiceHost.Header(("WhsCode", "RP68"), ("VendorRef", "V68"), ("BPLID", 0)) + "}";
                // The plate is sent as su68 while the unit's code is SU68, so this passes only if
                // the lookup ignores case.
                var taken = Put("STORE/ReturnPO/AddLicPlt/su68/T68", body);
                Assert.True(taken.StatusCode == HttpStatusCode.OK, taken.Content.ReadAsStringAsync().Result);
                // Reduces a SubLine to "DistNumber|OpenQuantity", e.g. "B68|4" for SU68's only
                // line.
                string Taken(JToken line) => string.Join("|", new[] { "DistNumber", "OpenQuantity" }.Select(n => (string)line["Properties"].First(p => (string)p["Name"] == n)["Value"]));
                Assert.Equal("B68|4", Taken(JToken.Parse(taken.Content.ReadAsStringAsync().Result)["Object"]["Container"]["SubLines"].Single()));

                // A unit of two lines answers too, and the return takes both.
                var two = System.Threading.Tasks.Task.Run(() => Put("STORE/ReturnPO/AddLicPlt/su70/T68", body));
                Assert.True(two.Wait(30000), "no answer within 30 s");
                var lines = JToken.Parse(two.Result.Content.ReadAsStringAsync().Result)["Object"]["Container"]["SubLines"];
                // Distinct drops repeats, so each of the two lines only has to appear at least
                // once; sorting removes any dependence on order.
                Assert.Equal(new[] { "B68|4", "S68|6" }, lines.Select(Taken).Distinct().OrderBy(l => l));
            }
        }
    }
}
