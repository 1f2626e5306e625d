using CylaLia.Base.Serialization;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Goods receipt against a purchase order (A18) and into storage units (A19).</summary>
    public class GoodsReceiptTests
    {
        public GoodsReceiptTests() => TestDatabase.EnsureCreated();

        private static HttpResponseMessage Put(string route, string body = "{\"Header\":[],\"Childs\":[]}")
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        }

        private static JArray Lines(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            return (JArray)JObject.Parse(text)["Childs"][0]["Properties"];
        }

        private static string Value(JToken line, string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];

        /// Two items, a warehouse and a vendor; a document of the given kind (POR for orders) with one open and one closed line.
        private static void Document(string kind, int docEntry)
        {
            TestDatabase.Execute($@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GR{docEntry}A', 'Item A'), ('GR{docEntry}B', 'Item B') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GR01', 'Receipt') ON CONFLICT DO NOTHING;
                INSERT INTO ""O{kind}"" (""DocEntry"", ""DocNum"", ""CardCode"", ""DocDueDate"") VALUES ({docEntry}, {docEntry}, 'V100', CURRENT_DATE);
                INSERT INTO ""{kind}1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Dscription"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"")
                VALUES ({docEntry}, 0, 'GR{docEntry}A', 'Item A', 5, 5, 5, 5, 'GR01'), ({docEntry}, 1, 'GR{docEntry}B', 'Item B', 3, 0, 3, 0, 'GR01');");
        }

        [Fact]
        public void A18_OrderLinesWithOpenQuantityAreListedForTheReceipt()
        {
            Document("POR", 9801);
            var lines = Lines(Put("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=9801;abc"));
            Assert.Equal("GR9801A", Value(lines.Single(), "ItemCode"));
            Assert.Equal(5, double.Parse(Value(lines.Single(), "WMSOpenQty")));
        }

        [Fact]
        public void A18_WithoutAnOrderTheCodeAsksForOne()
        {
            var response = Put("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=-1");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("Must select at least one order", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A19_AutomaticStorageUnitsNeedTheSettingAWarehouseAndABinWhereBinsAreManaged()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GR02', 'No bins', 'N'), ('GR03', 'Bins', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('GRPOSkipStorageUnitDetails', 'GRPOSkipStorageUnitDetails', 'Y') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'Y';");
            bool AutoSU(string userFields) =>
                (bool)JObject.Parse(Put("api/GoodsReceiptPO/checkautosu", "{\"Header\":[],\"UserFields\":[" + userFields + "]}").Content.ReadAsStringAsync().Result)["Header"].First(p => (string)p["Name"] == "AutoSUEnabled")["Value"];
            Assert.True(AutoSU("{\"Name\":\"CTSPWhsCode\",\"Value\":\"GR02\"}"));
            Assert.False(AutoSU("{\"Name\":\"CTSPWhsCode\",\"Value\":\"GR03\"}"));
            Assert.True(AutoSU("{\"Name\":\"CTSPWhsCode\",\"Value\":\"GR03\"},{\"Name\":\"CTSPBinAbsEntry\",\"Value\":5}"));
            Assert.False(AutoSU(""));
        }

        /// A37: a delivery's lines for the customer return; a serial the customer already returned is not offered again.
        [Fact]
        public void A37_DeliveryLinesOfferWhatTheCustomerStillHolds()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"") VALUES ('RT9851A', 'Plain', 'N'), ('RT9851S', 'Serial', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9851, 9851, 'C-RT');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""WhsCode"") VALUES (9851, 0, 'RT9851A', 4, 4, 'RT01'), (9851, 1, 'RT9851S', 2, 2, 'RT01');
                INSERT INTO ""ORDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9851, 9851, 'C-RT');
                INSERT INTO ""SRI1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""ItemCode"", ""IntrSerial"", ""Quantity"") VALUES
                (15, 9851, 1, 'RT9851S', 'RT-S1', 1), (15, 9851, 1, 'RT9851S', 'RT-S2', 1), (16, 9851, 0, 'RT9851S', 'RT-S1', 1);");
            var lines = Lines(Put("api/Return/GetDeliveryItemListLine/9851"));
            Assert.Equal(new[] { "4", "1" }, lines.Select(l => Value(l, "OpenQuantity")).ToArray());
            Assert.Equal("RT-S2", Value(lines[1]["SubLines"].Single(), "DistNumber"));
        }

        /// Serials selected in the serialization workflow go to the batch line once; the selection must match the quantity.
        [Fact]
        public void SelectedSerialsAreCopiedOnceAndMustMatchTheQuantity()
        {
            var item = new BusinessItem();
            item["DistNumber"] = "B1"; item["Quantity"] = 2d; item["SerializationEnabled"] = true; item["SerializationDataSelected"] = true;
            var serials = new SubBusinessItem { Id = "Serials" };
            serials.Properties.Add(new SubBusinessItemContainer { ["SN"] = "S1" });
            item.Childs.Add(serials);
            var line = new SubBusinessItemContainer();
            Assert.Throws<System.Exception>(() => SerializationTool.VerifySerializationDataFullSelection(item, line, true));
            Assert.True(SerializationTool.VerifySerializationData(line, item));
            SerializationTool.CopySerializationData(line, item);
            Assert.Equal("B1", (string)line.SerialNumbers.Single()["DistNumber"]);
            Assert.Throws<System.Exception>(() => SerializationTool.VerifySerializationData(line, item));
        }
    }
}
