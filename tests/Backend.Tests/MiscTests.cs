/*
 * Checks a range of smaller routes one by one: menu and workflow definitions, client builds and
 * logs, images, quantity and project scans, check points, document series, dimensions, scales and
 * attachments. Most tests share one registered login through Token, and a few call without a
 * token. Each test seeds its own rows or files with codes named after its job, and the local
 * helpers wrap raw scan data and a BusinessItem into the JSON body that the scanner routes take.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A3 menu tree and workflow definitions, A4 client download, A5 client log upload, A6 images, A8 quantity scan, A54 projects, A55 check points, A58 scales, A59 attachment upload, A60 values/test/purchase orders.</summary>
    public class MiscTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        private static MultipartFormDataContent File(string name, string text, string hardwareKey = null)
        {
            // The hardware key is sent as its own form field only when given. The file part is
            // always named "file" and carries the text as UTF-8.
            var form = new MultipartFormDataContent();
            if (hardwareKey != null) form.Add(new StringContent(hardwareKey), "hardwareKey");
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", name);
            return form;
        }

        [Fact]
        public void ClientLogIsSavedUnderItsTerminalAndAPathOutsideIsRefused()
        {
            var client = ServiceHost.Client();
            // These calls go through a client with no token.
            Assert.Equal(HttpStatusCode.OK, client.PutAsync("api/LogMessage", new StringContent("bench 12 ms")).Result.StatusCode);
            var saved = client.PostAsync("api/log/savelog", File("term.log", "client log A5", "HW-A5")).Result;
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            var message = saved.Content.ReadAsStringAsync().Result;
            Assert.StartsWith("File saved '", message);
            Assert.Contains("HW-A5", message);
            // The answer reads File saved '<path>'; the prefix is 12 characters, so Substring(12,
            // Length - 13) also drops the closing quote and leaves the path.
            Assert.Equal("client log A5", System.IO.File.ReadAllText(message.Substring(12, message.Length - 13)));
            // A hardware key of ".." gets an empty answer.
            Assert.Equal("", client.PostAsync("api/log/savelog", File("x.log", "x", "..")).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void MenuTreeBuildsTheAddNewItemWorkflowFromItsFiles()
        {
            var client = ServiceHost.Client(Token.Value);
            var workflow = JObject.Parse(client.PutAsync("api/menutree/AddNewItem", new StringContent("{}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            // The Uid is compared in upper case, so its casing doesn't matter.
            Assert.Equal("ADDNEWITEM", ((string)workflow["Uid"]).ToUpper());
            Assert.Contains(workflow["DataBinding"]["Object"]["Header"], h => (string)h["Name"] == "ItemCode");
            var other = client.PutAsync("api/menutree/other", new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, other.StatusCode);
            // An unknown menu entry answers 200 with no content, or with an empty body.
            Assert.True(other.Content == null || other.Content.ReadAsStringAsync().Result == "");
        }

        [Fact]
        public void WorkflowDefinitionIsReadWithItsObjectAndAnUnknownOneIsRefused()
        {
            var client = ServiceHost.Client(Token.Value);
            var workflow = JObject.Parse(client.GetAsync("api/Workflows/SUDisassembly").Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("SUDISASSEMBLY", ((string)workflow["Uid"]).ToUpper());
            Assert.Contains(workflow["DataBinding"]["Object"]["Header"], h => (string)h["Name"] == "SUCode");
            Assert.Contains("Workflow not found", client.GetAsync("api/Workflows/A3-NONE").Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ActiveProjectsListsValidProjectsAndTheScanSetsOne()
        {
            var token = Token.Value;
            // The login gives the terminal its scanner's decoder, which this scan uses as it is.
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), CylaLia.Connection.ConnectionManager.Manager.GetConnection(token), token);
            var client = ServiceHost.Client(token);
            // Only A54-P1 is active with no end date. P2 is inactive, and P3 is active but its
            // ValidTo of 2000-01-01 has passed.
            TestDatabase.Execute(@"INSERT INTO ""OPRJ"" (""PrjCode"", ""PrjName"", ""Active"", ""ValidTo"") VALUES ('A54-P1', 'A54 one', 'Y', NULL), ('A54-P2', 'A54 off', 'N', NULL), ('A54-P3', 'A54 old', 'Y', '2000-01-01')");
            // The goods receipt's view lists the projects and takes a scanned one.
            var view = JObject.Parse(client.GetAsync("api/workflows/NewGoodsReceipt?subMenuName=GoodsReceiptSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
            var projects = JArray.Parse(client.PutAsync("api/projects/active?pageSize=500", new StringContent(view.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            // Only codes starting with A54 are kept, since the table can hold other projects.
            var codes = projects.Select(p => (string)p["Header"].First(h => (string)h["Name"] == "PrjCode")["Value"]).Where(c => c.StartsWith("A54")).ToArray();
            Assert.Equal(new[] { "A54-P1" }, codes);
            // Wraps the raw code as ScannerData and the view's item as BusinessItem, then returns
            // the body as text.
            string Scan(string code) => client.PutAsync("api/projects/scanner/SelectProject", new StringContent("{\"ScannerData\":{\"RawData\":\"" + code + "\"},\"BusinessItem\":" + view + "}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            // An inactive project, not in the list, is refused.
            Assert.Contains("Incorrect Project Code", Scan("A54-P2"));
            var item = JObject.Parse(Scan("A54-P1"));
            Assert.Contains(item["Header"], h => (string)h["Name"] == "PrjCode" && (string)h["Value"] == "A54-P1");
        }

        [Fact]
        public void QuantityScanTakesQuantityAndBatchAndItsOnlyBinOrRefusesABatchNotInTheWarehouse()
        {
            var client = ServiceHost.Client(Token.Value);
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A8W', 'A8', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (98001, 'A8W-01', 'A8W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A8-I', 'A8 item', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (98101, 'A8-I', 1, 'A8-LOT');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A8-I', 98101, 98001, 'A8W', 4);");
            // Every scan is made for item A8-I in warehouse A8W, where the only stock of batch
            // A8-LOT is 4 in bin 98001.
            JToken Scan(string raw) => JToken.Parse(client.PutAsync("api/documents/qtyscan", new StringContent("{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":{\"Header\":[{\"Name\":\"WhsCode\",\"Value\":\"A8W\"},{\"Name\":\"ItemCode\",\"Value\":\"A8-I\"}]}}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            var item = Scan("(30)3(10)A8-LOT");
            string Value(string name) => (string)item["Header"].First(h => (string)h["Name"] == name)["Value"];
            // The answer takes the quantity 3 and batch A8-LOT from the scanned value, and
            // BinAbsEntry 98001, the one bin holding that batch.
            Assert.Equal(new[] { "3", "A8-LOT", "98001" }, new[] { Value("Quantity"), Value("DistNumber"), Value("BinAbsEntry") });
            Assert.Contains("There is no such batch 'A8-NONE' on warehouse 'A8W'", Scan("(30)3(10)A8-NONE").ToString());

            // Sends the raw value as both RawData and ScannerValue, with a starting Quantity of 1.
            HttpResponseMessage Qty(string raw) => client.PutAsync("api/scanner/ScanQty", new StringContent("{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":{\"Header\":[{\"Name\":\"Quantity\",\"Value\":1}]}}", Encoding.UTF8, "application/json")).Result;
            Assert.Contains("{\"Name\":\"Quantity\",\"Value\":7.0", Qty("(30)7").Content.ReadAsStringAsync().Result);
            Assert.Contains("{\"Name\":\"Quantity\",\"Value\":12.0", Qty("12").Content.ReadAsStringAsync().Result);
            // An empty scan answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Qty("").StatusCode);
        }

        [Fact]
        public void CheckPointRefusesWithItsQueryMessageAndBatchNumbersRefuseForbiddenCharacters()
        {
            var token = Token.Value;
            var client = ServiceHost.Client(token);
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(token);
            // Turns on manager check points and the BinSelection check: its SQL answers OK only
            // for bin A55-01, and its message names the bin. The upsert replaces values left in
            // the table.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerCheckPointValidationEnabled', 'A55', 'true'),
                ('CheckPoint_None_BinSelection_Use', 'A55', 'true'), ('CheckPoint_None_BinSelection_Compare', 'A55', 'OK'),
                ('CheckPoint_None_BinSelection_SQL', 'A55', 'SELECT CASE WHEN ''@BinCode'' = ''A55-01'' THEN ''OK'' ELSE ''NO'' END, ''Bin @BinCode is closed''')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = EXCLUDED.""U_Value""");
            // Called before the checks and again in finally, after the rows are deleted.
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            // Each check sends a header with TransactionWMS 0 and one named string value.
            HttpResponseMessage Put(string route, string name, string value) => client.PutAsync(route, new StringContent("{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0},{\"Name\":\"" + name + "\",\"Value\":\"" + value + "\"}]}", Encoding.UTF8, "application/json")).Result;
            try
            {
                // A passing check answers 204 NoContent.
                Assert.Equal(HttpStatusCode.NoContent, Put("api/validation/checkpoint/binselection", "BinCode", "A55-01").StatusCode);
                var refused = Put("api/validation/checkpoint/binselection", "BinCode", "A55-02");
                // The refusal text is looked for in both the reason phrase and the body.
                Assert.Contains("Bin A55-02 is closed", refused.ReasonPhrase + refused.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" LIKE 'CheckPoint_None_BinSelection_%'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
            Assert.Equal(HttpStatusCode.NoContent, Put("api/validation/BatchNumberCheckCharacters", "BatchNumber", "A55-L1").StatusCode);
            // The semicolon in the batch number is refused, while A55-L1 passes.
            var forbidden = Put("api/validation/BatchNumberCheckCharacters", "BatchNumber", "A55;L1");
            Assert.Contains("Forbidden character", forbidden.ReasonPhrase + forbidden.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ClientDownloadGivesTheLatestBuildOrSaysThereIsNone()
        {
            var client = ServiceHost.Client();
            var android = CylaLia.Tools.FileTools.GetAndroidBuildsDirectory();
            Directory.CreateDirectory(android);
            // Of the two builds written, the 1.1 file must be the one served, with its name in the
            // content disposition.
            System.IO.File.WriteAllText(Path.Combine(android, "wms-a4-1.0.apk"), "old");
            System.IO.File.WriteAllText(Path.Combine(android, "wms-a4-1.1.apk"), "new");
            var download = client.GetAsync("download/getlatestandroidapp").Result;
            Assert.Equal("wms-a4-1.1.apk", download.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("new", download.Content.ReadAsStringAsync().Result);
            // The desktop folder exists but holds no .msi file, so the answer says so.
            Directory.CreateDirectory(CylaLia.Tools.FileTools.GetDesktopBuildsDirectory());
            Assert.Contains("No .msi file found", client.GetAsync("download/getlatestdesktopapp").Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DefaultDocumentSeriesIsTheUsersElseTheObjects()
        {
            var client = ServiceHost.Client(Token.Value);
            // A54A has only an object default of 12. A54B has 13 as its object default and 15 for
            // user 1. A54C has no row at all.
            TestDatabase.Execute(@"INSERT INTO ""ONNM"" (""ObjectCode"", ""DfltSeries"") VALUES ('A54A', 12), ('A54B', 13);
                INSERT INTO ""NNM2"" (""ObjectCode"", ""UserSign"", ""Series"") VALUES ('A54B', 1, 15);");
            Assert.Equal("12", client.GetAsync("api/documentseries/default/A54A").Result.Content.ReadAsStringAsync().Result);
            // The user's series 15 wins over the object's 13, and an unknown object gives "0".
            Assert.Equal("15", client.GetAsync("api/documentseries/default/A54B").Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("0", client.GetAsync("api/documentseries/default/A54C").Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DocumentSeriesOfTheReceiptViewsAreTheirDocumentsSeries()
        {
            var client = ServiceHost.Client(Token.Value);
            // Adds one series for each view's document object, clearing the same series numbers
            // first.
            TestDatabase.Execute(@"DELETE FROM ""NNM1"" WHERE ""Series"" IN (954001, 954002);
                INSERT INTO ""USR3"" (""UserLink"", ""PermId"", ""Permission"") VALUES (1, '218', '1') ON CONFLICT DO NOTHING;
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"", ""GroupCode"", ""Locked"") VALUES (954001, '59', 'A54-GR', 1, 'N'), (954002, '20', 'A54-GRPO', 1, 'N');");
            string[] Series(string view, string subMenu)
            {
                var item = JObject.Parse(client.GetAsync("api/workflows/" + view + "?subMenuName=" + subMenu).Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var rows = JArray.Parse(client.PutAsync("api/documentseries/GetDocumentSeries?pageSize=1000", new StringContent(item.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                // Keeps only series names starting with A54-, so rows already in the table don't
                // count.
                return ServiceHost.Column(rows, "SeriesName").Where(n => n.StartsWith("A54-")).ToArray();
            }
            Assert.Equal(new[] { "A54-GR" }, Series("NewGoodsReceipt", "GoodsReceiptSubMenu"));
            Assert.Equal(new[] { "A54-GRPO" }, Series("NewGRPO", "GoodsReceiptPOSubMenu"));
        }

        [Fact]
        public void DimensionListsValidActiveCentresAndSaveCopiesTheChosenOnesIntoTheDocument()
        {
            var client = ServiceHost.Client(Token.Value);
            // A54C1 is active with no validity rows. C2 is inactive, and C3 is active but only
            // valid during 2000.
            TestDatabase.Execute(@"INSERT INTO ""OOCR"" (""OcrCode"", ""OcrName"", ""DimCode"", ""Active"") VALUES ('A54C1', 'A54 one', 1, 'Y'), ('A54C2', 'A54 off', 1, 'N'), ('A54C3', 'A54 old', 1, 'Y');
                INSERT INTO ""OCR1"" (""OcrCode"", ""ValidFrom"", ""ValidTo"") VALUES ('A54C3', '2000-01-01', '2000-12-31');");
            var centres = JArray.Parse(client.GetAsync("api/dimensions/1").Result.Content.ReadAsStringAsync().Result)
                .Select(c => (string)c["Header"].First(h => (string)h["Name"] == "OcrCode")["Value"]).Where(c => c.StartsWith("A54")).ToArray();
            Assert.Equal(new[] { "A54C1" }, centres);
            // The first item is the document, the second holds the chosen centres; OcrCode2 is
            // sent as null.
            var saved = JObject.Parse(client.PutAsync("api/dimensions/save", new StringContent("{\"BusinessItems\":[{\"Header\":[{\"Name\":\"DocNum\",\"Value\":54}]},{\"Header\":[{\"Name\":\"OcrCode\",\"Value\":\"A54C1\"},{\"Name\":\"OcrCode2\",\"Value\":null}]}]}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            Assert.Contains(saved["Header"], h => (string)h["Name"] == "OcrCode" && (string)h["Value"] == "A54C1");
            // The null OcrCode2 comes back as an empty string.
            Assert.Contains(saved["Header"], h => (string)h["Name"] == "OcrCode2" && (string)h["Value"] == "");
        }

        [Fact]
        public void ImageIsServedAsBase64()
        {
            var path = CylaLia.Tools.FileTools.GetImagePath("a6-logo", "png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, new byte[] { 137, 80, 78, 71 });
            // The route answers a JSON string, which must decode from base64 to exactly the bytes
            // written.
            var image = (string)JToken.Parse(ServiceHost.Client(Token.Value).GetAsync("api/resources/images/png/a6-logo").Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, Convert.FromBase64String(image));
        }

        [Fact]
        public void ScalesSetTheWeighedQuantity()
        {
            var response = ServiceHost.Client(Token.Value).PutAsync("api/scales/setweight?value=12.5",
                new StringContent("{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"A58\"}]}", Encoding.UTF8, "application/json")).Result;
            // The weight 12.5 from the query is set as the item's Quantity.
            Assert.Contains("{\"Name\":\"Quantity\",\"Value\":12.5", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AttachmentIsStoredInTheTempFolderAndNonMultipartIsRefused()
        {
            var client = ServiceHost.Client(Token.Value);
            var path = (string)JToken.Parse(client.PostAsync("api/attachments/loafile", File("a59.txt", "attachment A59")).Result.Content.ReadAsStringAsync().Result);
            // The file is stored in the temp folder under its upload name, and the route returns
            // that path.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "a59.txt"), path);
            Assert.Equal("attachment A59", System.IO.File.ReadAllText(path));
            var refused = client.PostAsync("api/attachments/loafile", new StringContent("plain")).Result;
            // A body that isn't multipart answers 406 NotAcceptable.
            Assert.Equal(HttpStatusCode.NotAcceptable, refused.StatusCode);
        }

        [Fact]
        public void TestCalvezoAndPurchaseOrdersAnswer()
        {
            // api/Test answers without a token, and its body is the JSON string "OK", quotes
            // included.
            Assert.Equal("\"OK\"", ServiceHost.Client().GetAsync("api/Test").Result.Content.ReadAsStringAsync().Result);
            var client = ServiceHost.Client(Token.Value);
            Assert.Equal("test1", client.GetAsync("api/calvezo1").Result.Content.ReadAsStringAsync().Result);
            var orders = JArray.Parse(client.GetAsync("api/purchaseorders/details?orderId=1").Result.Content.ReadAsStringAsync().Result);
            // Order 1's details come back as an array of 4 entries.
            Assert.Equal(4, orders.Count);
        }
    }
}
