/*
 * Tests the packaging routes for sales orders. They cover reading an order for packing, splitting
 * boxes off a pallet, and packing an order into pallets by the customer's pack instruction, then
 * saving and reopening it. A pack instruction is seeded as @CT_WMS_PKI1 levels, each a count and a
 * container. A customer's rule in @CT_WMS_OPCR names the instruction to use. The tests check the
 * rows the service answers and the storage units and registers it writes.
 */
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
            // The header gets WorkflowID and an empty Childs list spliced in by trimming its
            // closing brace.
            var res = Send("api/packaging/salesorder/970001", Header(("TransactionWMS", 0)).TrimEnd('}') + ",\"WorkflowID\":\"PSO-WF1\",\"Childs\":[]}");
            string text = res.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == res.StatusCode, text);
            // With no register for the order, the row carries the customer's code and an empty
            // IRCode.
            Assert.Equal(new[] { "PSO-C1" }, Column(new JArray(JObject.Parse(text)), "CardCode"));
            Assert.Equal(new[] { "" }, Column(new JArray(JObject.Parse(text)), "IRCode"));
        }

        [Fact]
        public void A33_TakingBoxesOffAPalletMovesTheirQuantityByItsPackInstruction()
        {
            // A three-level instruction: 1 pallet of 4 boxes of 6 units, so a full pallet holds 24
            // and a box 6.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_PKI1"" (""Code"", ""U_Count"", ""U_ContainerId"") VALUES ('PSO-PK2', 1, 'PSO-PAL'), ('PSO-PK2', 4, 'PSO-BOX'), ('PSO-PK2', 6, '')");
            var row = new SubBusinessItemContainer();
            // The order row asks for 5 full boxes of the item on unit PSO-SU2.
            row["SUCode"] = "PSO-SU2"; row["FullBoxesQty"] = 5; row["ItemCode"] = "PSO-I1";
            var pallet = new LicensePlate();
            pallet["SUCode"] = "PSO-SU2"; pallet["Attr1"] = "PSO-PK2";
            // The pallet's content is a clone of the row holding 30 units, with one sub line of
            // 30.
            var content = row.Clone() as SubBusinessItemContainer;
            content["Quantity"] = 30d;
            content.SubLines.Add(new SubBusinessItemContainer { Properties = { new BusinessProperty { Name = "Quantity", Value = 30d } } });
            pallet.Childs.Add(new SubBusinessItem { Id = "Content", Properties = { content } });
            var bi = new BusinessItem { WorkflowID = "PSO-WF2", Childs = { new SubBusinessItem { Id = "Items", Properties = { row } } }, LicensePlates = { pallet } };
            // Splits 2 boxes off row 0. At 6 units a box, 12 move to a new plate and 30 - 12 = 18
            // stay.
            var split = Send("api/packaging/rowAction/split?row=0&type=0&NumBoxes=2", JsonConvert.SerializeObject(bi));
            string text = split.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == split.StatusCode, text);
            // Plates are read in order, so the existing pallet comes first with 18 and the new one
            // second with 12.
            Assert.Equal(new[] { 18d, 12d }, JObject.Parse(text).SelectTokens("LicensePlates[*].Childs[0].Properties[0].Properties[?(@.Name=='Quantity')].Value").Select(v => (double)v));
        }

        [Fact]
        public void A33_ASalesOrderIsPackedIntoPalletsByItsPackInstructionAndReopenedWithThem()
        {
            // Tile has batches PG-T-OLD (50, earlier InDate) and PG-T-NEW (30) in WPG, and grout
            // has one batch of 20. The order wants 60 tile and 12 grout. The rule for CUST-PG at
            // SHIP-PG uses PG-PI-8x5: 8 boxes of 5 per pallet.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('PG-TILE', 'Tile', 'Y'), ('PG-GROUT', 'Grout', 'Y'), ('PG-PAL', 'Pallet', 'N'), ('PG-BOX', 'Carton of 5', 'N');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('WPG', 'W WPG');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (970201, 'PG-TILE', 1, 'PG-T-OLD', '2024-01-01'), (970202, 'PG-TILE', 2, 'PG-T-NEW', '2024-02-01'), (970203, 'PG-GROUT', 1, 'PG-G1', '2024-01-01');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('PG-TILE', 2, 'WPG', 970202, 30), ('PG-TILE', 1, 'WPG', 970201, 50), ('PG-GROUT', 1, 'WPG', 970203, 20);
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"", ""ShipToCode"") VALUES (970002, 970002, 17, 'CUST-PG', 'SHIP-PG');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (970002, 0, 17, 'PG-TILE', 60, 60, 60, 'WPG', 'CUST-PG'), (970002, 1, 17, 'PG-GROUT', 12, 12, 12, 'WPG', 'CUST-PG');
                INSERT INTO ""@CT_WMS_OPCR"" (""Code"", ""U_CardCode"", ""U_CardLocation"", ""U_PackId"", ""U_LogBoxes"") VALUES ('PG-R1', 'CUST-PG', 'SHIP-PG', 'PG-PI-8x5', 'N');
                INSERT INTO ""@CT_WMS_PKI1"" (""Code"", ""U_Count"", ""U_ContainerId"") VALUES ('PG-PI-8x5', 1, 'PG-PAL'), ('PG-PI-8x5', 8, 'PG-BOX'), ('PG-PI-8x5', 5, '');");
            var client = ServiceHost.Client(ServiceHost.Register());
            // The workflow route answers the blank sales-order view, and every opening below sends
            // that same view as its body.
            var view = JObject.Parse(Sent(client, HttpMethod.Get, "api/packaging/workflow/salesorder", "{}"))["DataBinding"]["Object"].ToObject<BusinessItem>();
            string Opened() => Sent(client, HttpMethod.Put, "api/packaging/salesorder/970002", JsonConvert.SerializeObject(view));
            // The answered rows, each as the named values.
            string[] Rows(string json, params string[] names) => JObject.Parse(json).SelectTokens("Childs[0].Properties[*].Properties")
                .Select(line => string.Join(" ", names.Select(n => (string)line.First(p => (string)p["Name"] == n)["Value"]))).OrderBy(r => r).ToArray();
            // The order's registers, each as its status and number of lines.
            string Registers() => TestDatabase.Scalar(@"SELECT string_agg(T0.""U_Status"" || (SELECT COUNT(*) FROM ""@CT_WMS_IRG1"" T1 WHERE T1.""Code"" = T0.""Code""), ',') FROM ""@CT_WMS_OIRG"" T0 WHERE T0.""U_TrgDocEnt"" = 970002 AND T0.""U_TrgDocType"" = -6") as string;
            // The properties compared between the first opening and each reopening.
            string[] pallet = { "SUCode", "ItemCode", "DistNumber", "FirstLocation", "Quantity", "FullBoxesQty", "PackInstruction", "BoxType" };

            // 60 tiles, 40 a pallet (8 boxes of 5), from the older batch first and a new pallet where a batch runs out; 12 grout make 3 boxes, the last of 2.
            string packed = Opened();
            // Rows are sorted as text, so the order the service answers them in does not matter.
            Assert.Equal(new[] { "PG-GROUT PG-G1 12 3", "PG-TILE PG-T-NEW 10 2", "PG-TILE PG-T-OLD 10 2", "PG-TILE PG-T-OLD 40 8" }, Rows(packed, "ItemCode", "DistNumber", "Quantity", "FullBoxesQty"));
            // The answered unit codes, quoted for the SQL IN list.
            string suCodes = string.Join(",", Rows(packed, "SUCode").Select(c => "'" + c + "'"));
            // All four units are stored with the same status and the instruction in U_Attr1.
            // U_Attr2 and U_Attr3 read 8 0 for the full pallet, 2 0 for each 10-tile part and 3 2
            // for grout, ordered by those two columns.
            Assert.Equal("O PG-PI-8x5 2 0,O PG-PI-8x5 2 0,O PG-PI-8x5 3 2,O PG-PI-8x5 8 0", TestDatabase.Scalar($@"SELECT string_agg(""U_Status"" || ' ' || ""U_Attr1"" || ' ' || ""U_Attr2"" || ' ' || ""U_Attr3"", ',' ORDER BY ""U_Attr2"", ""U_Attr3"") FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" IN ({suCodes})"));

            // The first opening has put the pallets on the order's register; savelist keeps it the one open register.
            Assert.Equal("O4", Registers());
            // savelist takes the opened answer as is.
            Sent(client, HttpMethod.Put, "api/packaging/savelist", packed);
            Assert.Equal("O4", Registers());
            string reopened = Opened();
            // The reopened order answers the same units, batches and quantities.
            Assert.Equal(Rows(packed, pallet), Rows(reopened, pallet));
            // No unit was added by saving or reopening: still exactly four carry the instruction.
            Assert.Equal(4L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_WMS_OSTU"" WHERE ""U_Attr1"" = 'PG-PI-8x5'"));

            // Saved again from the reopened order: the order's register gets its lines anew and stays the one open register.
            Sent(client, HttpMethod.Put, "api/packaging/savelist", reopened);
            Assert.Equal("O4", Registers());
            // A further opening after the second save still answers the same rows.
            Assert.Equal(Rows(packed, pallet), Rows(Opened(), pallet));
        }

        [Fact]
        public void A33_ItemsWhosePackInstructionsHaveALevelOfNoneOrTooFewLevelsGetNoPallets()
        {
            // Tile's instruction PZ-PI-0 ends in a level of count 0, and grout's PZ-PI-2 has only
            // two levels. Each item has 30 in stock in batches for an order of 20.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('PZ-TILE', 'Tile', 'Y'), ('PZ-GROUT', 'Grout', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('WPZ', 'W WPZ');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (970301, 'PZ-TILE', 1, 'PZ-T1', '2024-01-01'), (970302, 'PZ-GROUT', 1, 'PZ-G1', '2024-01-01');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('PZ-TILE', 1, 'WPZ', 970301, 30), ('PZ-GROUT', 1, 'WPZ', 970302, 30);
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"", ""ShipToCode"") VALUES (970003, 970003, 17, 'CUST-PZ', 'SHIP-PZ');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (970003, 0, 17, 'PZ-TILE', 20, 20, 20, 'WPZ', 'CUST-PZ'), (970003, 1, 17, 'PZ-GROUT', 20, 20, 20, 'WPZ', 'CUST-PZ');
                INSERT INTO ""@CT_WMS_OPCR"" (""Code"", ""U_CardCode"", ""U_CardLocation"", ""U_ItemCode"", ""U_PackId"", ""U_LogBoxes"") VALUES ('PZ-R1', 'CUST-PZ', 'SHIP-PZ', 'PZ-TILE', 'PZ-PI-0', 'N'), ('PZ-R2', 'CUST-PZ', 'SHIP-PZ', 'PZ-GROUT', 'PZ-PI-2', 'N');
                INSERT INTO ""@CT_WMS_PKI1"" (""Code"", ""U_Count"", ""U_ContainerId"") VALUES ('PZ-PI-0', 1, 'PG-PAL'), ('PZ-PI-0', 8, 'PG-BOX'), ('PZ-PI-0', 0, ''), ('PZ-PI-2', 1, 'PG-PAL'), ('PZ-PI-2', 8, 'PG-BOX');");
            var client = ServiceHost.Client(ServiceHost.Register());
            var view = JObject.Parse(Sent(client, HttpMethod.Get, "api/packaging/workflow/salesorder", "{}"))["DataBinding"]["Object"].ToObject<BusinessItem>();
            // A count of none, or two levels only, is a broken instruction, as one of more than three levels is: the order opens without pallets for the items.
            var opened = JObject.Parse(Sent(client, HttpMethod.Put, "api/packaging/salesorder/970003", JsonConvert.SerializeObject(view)));
            // The check is that the item rows list itself is empty.
            Assert.Empty(opened.SelectTokens("Childs[0].Properties[*]"));
        }
    }
}
