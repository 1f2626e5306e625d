using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A33_ASalesOrderWithoutRegisterIsReadForPackagingWithItsLinesBarcoded()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PSO-I1', 'Item PSO-I1') ON CONFLICT DO NOTHING;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"", ""ShipToCode"") VALUES (970001, 970001, 17, 'PSO-C1', 'PSO-SHIP');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (970001, 0, 17, 'PSO-I1', 5, 5, 5, 'PSOW1', 'PSO-C1');");
            var res = Send("api/packaging/salesorder/970001", Header(("TransactionWMS", 0)).TrimEnd('}') + ",\"WorkflowID\":\"PSO-WF1\",\"Childs\":[]}");
            string text = res.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == res.StatusCode, text);
            Assert.Equal(new[] { "PSO-C1" }, Column(new JArray(JObject.Parse(text)), "CardCode"));
            Assert.Equal(new[] { "" }, Column(new JArray(JObject.Parse(text)), "IRCode"));
        }

        [Fact]
        public void A33_TakingBoxesOffAPalletMovesTheirQuantityByItsPackInstruction()
        {
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_PKI1"" (""Code"", ""U_Count"", ""U_ContainerId"") VALUES ('PSO-PK2', 1, 'PSO-PAL'), ('PSO-PK2', 4, 'PSO-BOX'), ('PSO-PK2', 6, '')");
            var row = new SubBusinessItemContainer();
            row["SUCode"] = "PSO-SU2"; row["FullBoxesQty"] = 5; row["ItemCode"] = "PSO-I1";
            var pallet = new LicensePlate();
            pallet["SUCode"] = "PSO-SU2"; pallet["Attr1"] = "PSO-PK2";
            var content = row.Clone() as SubBusinessItemContainer;
            content["Quantity"] = 30d;
            content.SubLines.Add(new SubBusinessItemContainer { Properties = { new BusinessProperty { Name = "Quantity", Value = 30d } } });
            pallet.Childs.Add(new SubBusinessItem { Id = "Content", Properties = { content } });
            var bi = new BusinessItem { WorkflowID = "PSO-WF2", Childs = { new SubBusinessItem { Id = "Items", Properties = { row } } }, LicensePlates = { pallet } };
            var split = Send("api/packaging/rowAction/split?row=0&type=0&NumBoxes=2", JsonConvert.SerializeObject(bi));
            string text = split.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == split.StatusCode, text);
            Assert.Equal(new[] { 18d, 12d }, JObject.Parse(text).SelectTokens("LicensePlates[*].Childs[0].Properties[0].Properties[?(@.Name=='Quantity')].Value").Select(v => (double)v));
        }

        [Fact]
        public void A33_SavedPalletsOfASalesOrderAreShownWhenItIsOpenedAgain()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PG-TILE', 'Tile'), ('PG-PAL', 'Pallet'), ('PG-BOX', 'Carton of 5') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('WPG', 'W WPG') ON CONFLICT DO NOTHING;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"", ""ShipToCode"") VALUES (970002, 970002, 17, 'CUST-PG', 'SHIP-PG');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (970002, 0, 17, 'PG-TILE', 40, 40, 40, 'WPG', 'CUST-PG');
                INSERT INTO ""@CT_WMS_OPCR"" (""Code"", ""U_CardCode"", ""U_CardLocation"", ""U_PackId"", ""U_LogBoxes"") VALUES ('PG-R1', 'CUST-PG', 'SHIP-PG', 'PG-PI-8x5', 'Y');
                INSERT INTO ""@CT_WMS_PKI1"" (""Code"", ""U_Count"", ""U_ContainerId"") VALUES ('PG-PI-8x5', 1, 'PG-PAL'), ('PG-PI-8x5', 8, 'PG-BOX'), ('PG-PI-8x5', 5, '');");
            // A pallet of the order as the packaging builds it: the pack instruction, full boxes and last box on the unit, its row finished.
            var conn = TestDatabase.OpenConnection();
            var pallet = new CylaLia.Base.SU.SUManager(conn).NewSU();
            pallet["WhsCode"] = "WPG"; pallet["Attr1"] = "PG-PI-8x5"; pallet["Attr2"] = 8; pallet["Attr3"] = 0d;
            var row = new SubBusinessItemContainer();
            row["SUCode"] = pallet["SUCode"]; row["ItemCode"] = "PG-TILE"; row["Quantity"] = 40d; row["PackInstruction"] = "PG-PI-8x5"; row["FullBoxesQty"] = 8; row["Highlighted"] = "finished";
            var content = row.Clone() as SubBusinessItemContainer;
            content["Highlighted"] = "standard";
            content.SubLines.Add(new SubBusinessItemContainer { Properties = { new BusinessProperty { Name = "Quantity", Value = 40d } } });
            pallet.Childs[0].Properties.Add(content);
            var bi = new BusinessItem { WorkflowID = "PG-WF1", Childs = { new SubBusinessItem { Id = "Items", Properties = { row } } }, LicensePlates = { pallet } };
            bi["DocEntry"] = 970002;
            var client = ServiceHost.Client(ServiceHost.Register());
            HttpResponseMessage Put(string route, string json) => client.PutAsync(route, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
            string Opened()
            {
                var res = Put("api/packaging/salesorder/970002", Header(("TransactionWMS", 0), ("DocEntry", 970002)).TrimEnd('}') + ",\"WorkflowID\":\"PG-WF2\",\"Childs\":[]}");
                string text = res.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == res.StatusCode, text);
                return text;
            }
            // The order's registers, each as its status and number of lines.
            string Registers() => (string)TestDatabase.Scalar(@"SELECT string_agg(T0.""U_Status"" || (SELECT COUNT(*) FROM ""@CT_WMS_IRG1"" T1 WHERE T1.""Code"" = T0.""Code""), ',') FROM ""@CT_WMS_OIRG"" T0 WHERE T0.""U_TrgDocEnt"" = 970002 AND T0.""U_TrgDocType"" = -6");

            Assert.Equal(HttpStatusCode.NoContent, Put("api/packaging/savelist", JsonConvert.SerializeObject(bi)).StatusCode);
            var line = JObject.Parse(Opened()).SelectToken("Childs[0].Properties[0].Properties");
            string Prop(string name) => (string)line.First(p => (string)p["Name"] == name)["Value"];
            Assert.Equal(new[] { "PG-PI-8x5", "8", "Carton of 5" }, new[] { Prop("PackInstruction"), Prop("FullBoxesQty"), Prop("BoxType") });
            Assert.Equal("O1", Registers());

            // Saved again from the reopened order: the order's register gets its lines anew and stays the one open register.
            Assert.Equal(HttpStatusCode.NoContent, Put("api/packaging/savelist", "{\"WorkflowID\":\"PG-WF2\",\"Header\":[]}").StatusCode);
            Assert.Equal("O1", Registers());
            Assert.Contains("PG-PI-8x5", Opened());
        }
    }
}
