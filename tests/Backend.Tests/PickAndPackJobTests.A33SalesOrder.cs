using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using System.Net;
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
    }
}
