/*
 * Tests pick and pack jobs through the service's HTTP routes and, for A30, through the
 * ISUTransactionService taken from RootWorkItem. The class is partial, so its constructor and Send
 * also serve the A32 and A33 tests. Send builds a new client for each request and always sends
 * JSON with PUT. A35 covers the VDA label routes: label checks, saving a label on a unit and
 * matching a part number to an item.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SU;
using Newtonsoft.Json.Linq;
using OpenNETCF.IoC;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>Pick and pack jobs (A29, A30, A35) through the service's routes and its registered storage-unit handler.</summary>
    public partial class PickAndPackJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so EnsureCreated runs before every test in
        /// all parts of the class.
        /// </summary>
        public PickAndPackJobTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Each call registers the host, opens a client, blocks on the reply and disposes the
        /// client. The reply is returned for the caller to read.
        /// </summary>
        private static HttpResponseMessage Send(string url, string json)
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(HttpMethod.Put, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).Result;
        }

        /// <summary>
        /// A unit of 4 is added to a pick list line and then removed, and PKL1's PickQtty goes 4
        /// then 0. The existingsu and newsu routes answer with their steps, and an add with nothing
        /// selected is refused.
        /// </summary>
        [Fact]
        public void A30_AnExistingUnitAddedToAPickListIsPickedAndRemovedAgain()
        {
            // The client is built only for its effect on the host and is discarded.
            _ = ServiceHost.Client();
            // The pick list's entry returned here keys the line and the PKL1 checks.
            int abs = PickAndPackTests.PickList("PPJ-I2", "PPJW2");
            var parent = new BusinessItem();
            parent["CardCode"] = "PPJ-C2";
            var line = new SubBusinessItemContainer();
            line["ItemCode"] = "PPJ-I2"; line["PickAbsEntry"] = abs; line["PickLineNum"] = 0; line["OpenQuantity"] = 5d; line["Ordered"] = 5d; line["Quantity"] = 0d; line["NumPerMsr"] = 1d;
            line["WhsCode"] = "PPJW2"; line["BaseDocEntry"] = abs; line["BaseDocLineNum"] = 0; line["BaseDocumentType"] = 17;
            parent.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { line } });
            WMSConnection conn = TestDatabase.OpenConnection();
            var stock = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "PPJW2");
            var stocked = new SubBusinessItemContainer();
            stocked["ItemCode"] = "PPJ-I2"; stocked["Quantity"] = 4d;
            stock.Childs[0].Properties.Add(stocked);
            // A stored unit of 4 of the item is what the transaction adds.
            new CylaLia.Base.SU.SUManager(conn).SaveSU(stock);
            var su = new CylaLia.Base.SU.SUManager(conn).GetSU((string)stock["SUCode"]);
            var content = su.Childs[0].Properties[0];
            // Selecting all 4 makes the add pick the unit's whole content.
            content["SelectedQty"] = 4d;
            var service = RootWorkItem.Services.Get<ISUTransactionService>();
            var reader = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn);

            // Each transaction is registered first, and its result is passed to Complete with the
            // connection, translator and config reader.
            var add = new AddOrDeleteExistingSUTransaction(TransactionWMS.PickAndPack, parent) { LicensePlates = { su } };
            Assert.Equal(HttpStatusCode.OK, service.Complete(service.RegisterTransaction(add), conn, Translator.Manager, reader).StatusCode);
            Assert.Equal(4m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));

            // The same unit with IsDelete set takes the picked 4 back off the line.
            var remove = new AddOrDeleteExistingSUTransaction(TransactionWMS.PickAndPack, parent) { LicensePlates = { su }, IsDelete = true };
            Assert.Equal(HttpStatusCode.OK, service.Complete(service.RegisterTransaction(remove), conn, Translator.Manager, reader).StatusCode);
            Assert.Equal(0m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));

            // WhsCode is set only now, before the parent goes to the existingsu route.
            parent["WhsCode"] = "PPJW2";
            var existing = JObject.Parse(Send("api/PickAndPack/existingsu", Newtonsoft.Json.JsonConvert.SerializeObject(parent)).Content.ReadAsStringAsync().Result);
            Assert.Equal("Reference SU", (string)existing.SelectToken("Steps[0].Caption"));
            var created = Send("api/PickAndPack/newsu", Header(("CardCode", "PPJ-C2"), ("WhsCode", "PPJW2"), ("TransactionWMS", 0)));
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            Assert.Equal("SU", (string)JObject.Parse(created.Content.ReadAsStringAsync().Result).SelectToken("DataBinding.Object.Header[?(@.Name=='DocumentType')].Value"));

            // The content token still belongs to su, so the next add sees 0 selected.
            content["SelectedQty"] = 0d;
            var empty = new AddOrDeleteExistingSUTransaction(TransactionWMS.PickAndPack, parent) { LicensePlates = { su } };
            Assert.Equal("Must select at least one item", service.Complete(service.RegisterTransaction(empty), conn, Translator.Manager, reader).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Two equal VDA labels pass and come back in BPPackageNo. Different labels, or a label
        /// already on another unit, are refused. A saved label appears on the unit, and a part
        /// number must match the customer's substitute for the first item.
        /// </summary>
        [Fact]
        public void A35_TwoEqualVdaLabelsAreAcceptedOnceAndSavedOnTheUnit()
        {
            // The upsert makes PPJ-C3 the setting's value whether or not the row exists. The unit
            // inserted next already uses label PPJ-L3.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('CommonSUVerifySuLabelsCardCodes', 'CommonSUVerifySuLabelsCardCodes', 'PPJ-C3')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'PPJ-C3';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""U_Code"", ""U_BPPackageNo"") VALUES ('PPJ-SU3-USED', 'PPJ-SU3-USED', 'PPJ-L3') ON CONFLICT DO NOTHING;");
            string Scan(string vda1, string vda2) => "{\"BusinessItem\":" + Header(("CardCode", "PPJ-C3"), ("VDA1", vda1), ("VDA2", vda2)) + "}";

            // Both labels are PPJ-L1 for card PPJ-C3, so the check passes.
            var ok = Send("api/VDA/ScanVdaValidation", Scan("PPJ-L1", "PPJ-L1"));
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Contains("PPJ-L1", JObject.Parse(ok.Content.ReadAsStringAsync().Result).SelectToken("Header[?(@.Name=='BPPackageNo')].Value").ToString());
            Assert.Contains("You have two different labels on SU", Send("api/VDA/ScanVdaValidation", Scan("PPJ-L1", "PPJ-L2")).Content.ReadAsStringAsync().Result);
            // PPJ-L3 is already the package number of PPJ-SU3-USED.
            Assert.Contains("This number is already used in another SU", Send("api/VDA/ScanVdaValidation", Scan("PPJ-L3", "PPJ-L3")).Content.ReadAsStringAsync().Result);

            // The label from the header must end up in the unit the reply returns.
            var saved = Send("api/VDA/savesuvda?suCode=PPJ-SU4", "{\"Header\":[{\"Name\":\"VDA1\",\"Value\":\"PPJ-L4\"}],\"LicensePlates\":[" + Header(("SUCode", "PPJ-SU4")) + "]}");
            var unit = JObject.Parse(saved.Content.ReadAsStringAsync().Result).SelectToken("LicensePlates[0]").ToString();
            Assert.Contains("PPJ-L4", unit);

            // PPJ-P5 is the substitute recorded for item PPJ-I5 and card PPJ-C3.
            TestDatabase.Execute(@"INSERT INTO ""OSCN"" (""ItemCode"", ""CardCode"", ""Substitute"") VALUES ('PPJ-I5', 'PPJ-C3', 'PPJ-P5')");
            // FirsItemCode is the header name as sent. Both catalog numbers carry the same value.
            string Part(string vda) => Send("api/VDA/SUVDAValidationFirstItemCode", Header(("MnfCatalogNo1", vda), ("MnfCatalogNo2", vda), ("FirsItemCode", "PPJ-I5"), ("CardCode", "PPJ-C3"))).Content.ReadAsStringAsync().Result;
            Assert.Contains("PPJ-P5", Part("PPJ-P5"));
            Assert.Contains("VDA Part number doesn't match to the item", Part("PPJ-P6"));
        }
    }
}
