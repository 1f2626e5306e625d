/*
 * Tests routes that answer from the service's query files, each called with a JSON business item
 * built from Name/Value properties. The substitutes test seeds a manufacturing order and its
 * bill's substitutes, lists and then scans a substitute for a pick order line, and checks the item
 * step offers substitutes while a company setting is on. The catch weight test reads the boxes
 * recorded for one batch and the list of batch items with revisions. Put registers a fresh token
 * whenever none is given.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using CylaLia.Tools.Documents;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The routes that run the service's own query files: a pick order line's substitutes (A49), a batch's catch weights (A14), the items with revisions.</summary>
    public class QueryFileTests
    {
        public QueryFileTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// P("OpenQuantity", 4) gives {"Name":"OpenQuantity","Value":4}; the serializer quotes
        /// strings.
        /// </summary>
        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + Newtonsoft.Json.JsonConvert.SerializeObject(value) + "}";

        /// <summary>
        /// Uses the given token, or registers a new one when it is null, and returns
        /// ServiceHost.Put's parsed answer.
        /// </summary>
        private static JToken Put(string route, string json, string token = null)
        {
            using (var client = ServiceHost.Client(token ?? ServiceHost.Register()))
                return ServiceHost.Put(client, route, json);
        }

        /// <summary>
        /// Reads a property's value by name from a Name/Value array; First throws when the name is
        /// missing, failing the test.
        /// </summary>
        private static JToken Value(JToken properties, string name) => properties.First(p => (string)p["Name"] == name)["Value"];

        [Fact]
        public void A49_PickOrderLineListsAndTakesTheSubstitutesOfItsBillOfMaterials()
        {
            // Material QF-M of product QF-P revision R1 has substitutes QF-S1 (ratio 2) and QF-S2; QF-S3 is one of another revision. QF-C has none.
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" LIKE 'QF-%'; DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'QFW'; DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'QFW';
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" = 9731; DELETE FROM ""@CT_PF_BOMSUB"" WHERE ""Code"" LIKE 'QF%';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('QFW', 'Substitutes');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('QF-P', 'Product'), ('QF-M', 'Material'), ('QF-S1', 'Substitute 1'), ('QF-S2', 'Substitute 2'),
                    ('QF-S3', 'Substitute 3'), ('QF-C', 'Component');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('QF-M', 'QFW', 10), ('QF-S1', 'QFW', 10), ('QF-C', 'QFW', 10);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_Revision"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9731, 9731, 'RL', 'QF-P', 'R1', 2, 'QFW');
                INSERT INTO ""@CT_PF_BOMSUB"" (""Code"", ""U_BomItemCode"", ""U_BomRevision"", ""U_ItemCode"", ""U_SItemCode"", ""U_SRevision"", ""U_Ratio"")
                    VALUES ('QF1', 'QF-P', 'R1', 'QF-M', 'QF-S1', 'S1-R', 2), ('QF2', 'QF-P', 'R1', 'QF-M', 'QF-S2', '', 1), ('QF3', 'QF-P', 'R2', 'QF-M', 'QF-S3', '', 1);");
            // Builds one pick order line in which WMSLineNum, LineNum and MorDocLineNum share one
            // number, with 4 open and nothing picked or issued.
            string Line(int wmsLineNum, string itemCode) => "{\"Properties\":[" + P("WMSLineNum", wmsLineNum) + "," + P("LineNum", wmsLineNum) + "," + P("ItemCode", itemCode) + "," +
                P("ItemType", "IT") + "," + P("WhsCode", "QFW") + "," + P("MorDocEntry", 9731) + "," + P("MorDocLineNum", wmsLineNum) + "," + P("Revision", "") + "," +
                P("PickedQty", 0) + "," + P("IssueQty", 0) + "," + P("Quantity", 0) + "," + P("OpenQuantity", 4) + "]}";
            // The pick order being picked: QF-S2 is on it already.
            string order = "{\"Header\":[" + P("TransactionWMS", (int)TransactionWMS.PickOrder) + "," + P("DocEntry", "9731") + "],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" +
                Line(0, "QF-M") + "," + Line(1, "QF-S2") + "," + Line(2, "QF-C") + "]}]}";
            string step = "{\"Header\":[" + P("TransactionWMS", (int)TransactionWMS.PickOrder) + "," + P("ItemCode", "QF-M") + "," + P("MorDocEntry", 9731) + "," +
                P("OpenQuantity", 4) + "," + P("WMSLineNum", 0) + "]}";
            string token = ServiceHost.Register();

            // The list: the substitutes of the bill's revision that are not on the order yet, with what SetSubstituteItem takes.
            var list = Put("api/Items/GetListSubstitutesItem?pageSize=100", "{\"BusinessItems\":[" + order + "," + step + "]}", token);
            // Of the R1 substitutes QF-S1 and QF-S2, QF-S2 is already on the order and QF-S3
            // belongs to revision R2, so only QF-S1 remains.
            Assert.Equal(new[] { "QF-S1" }, ServiceHost.Column(list, "U_SItemCode"));
            Assert.Equal("S1-R", (string)Value(list[0]["Header"], "SubstituteRevision"));
            Assert.Equal(2d, (double)Value(list[0]["Header"], "Ratio"));
            // RequiredQuantity is the step's 4 open, not multiplied by the ratio of 2.
            Assert.Equal(4d, (double)Value(list[0]["Header"], "RequiredQuantity"));

            // An item without substitutes in the bill lists none.
            Assert.Empty(Put("api/Items/GetListSubstitutesItem?pageSize=100", "{\"BusinessItems\":[" + order + "," + step.Replace("QF-M", "QF-C") + "]}", token));

            // The line's item step (the business object's pickitem) offers the substitutes when the company enables them (read at the login).
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'PFPickOrderEnableSubstitutesItem';
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('PFPickOrderEnableSubstitutesItem', 'A49', 'True')");
            // The setting row is deleted in finally so other tests do not pick it up.
            try
            {
                // Called without a token, so a fresh login reads the setting that was just
                // inserted.
                var item = Put("api/pickorders/workflow/issueitem?itemCode=QF-M&whsCode=QFW&wmsLineNum=0&openQty=4", order);
                var header = item["DataBinding"]["Object"]["Header"];
                Assert.Equal("Material", (string)Value(header, "ItemName"));
                Assert.True((bool)Value(header, "ShowSubstitute"));
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'PFPickOrderEnableSubstitutesItem'"); }

            // Scanning a substitute puts it in place of the untouched line, its revision and the required quantity taken.
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), CylaLia.Connection.ConnectionManager.Manager.GetConnection(token), token);
            // The PlaceHolder carries the order and the step, and the answer is the whole order
            // with the substitute in place.
            var scanned = Put("api/PickOrder/Scanner/SubstituteItem", "{\"PlaceHolder\":{\"BusinessItems\":[" + order + "," + step + "]},\"ScannerData\":{\"RawData\":\"QF-S1\"}}", token);
            // Finds the replaced line by WMSLineNum 0 rather than by its position.
            var line = scanned["Childs"][0]["Properties"].Select(l => l["Properties"]).First(l => (int)Value(l, "WMSLineNum") == 0);
            Assert.Equal("QF-S1", (string)Value(line, "ItemCode"));
            Assert.Equal("S1-R", (string)Value(line, "Revision"));
            Assert.Equal(4d, (double)Value(line, "OpenQuantity"));
            Assert.True((bool)Value(line, "Substitutes"));
        }

        [Fact]
        public void A14_BatchListsItsCatchWeightsAndOnlyBatchItemsWithRevisionsAreListedForRevisionBatches()
        {
            // Three catch weight rows: two for batch QF-CWL1 (documents 9741 and 9742) and one for
            // QF-CWL2 (9743). QFR-B1 gets two revisions and QFR-S1 gets one, while QFR-B2 gets
            // none.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_CWDL"" WHERE ""Code"" LIKE 'QFCW%'; DELETE FROM ""OITM"" WHERE ""ItemCode"" LIKE 'QFR-%'; DELETE FROM ""@CT_PF_IDT1"" WHERE ""Code"" LIKE 'QFR-%';
                INSERT INTO ""@CT_WMS_CWDL"" (""Code"", ""Name"", ""U_ObjType"", ""U_DocEntry"", ""U_LineNum"", ""U_ItemCode"", ""U_DistNumber"", ""U_Quantity"", ""U_QuantityCW"")
                    VALUES ('QFCW1', 'QFCW1', '59', '9741', 0, 'QF-CW', 'QF-CWL1', 12.5, 3), ('QFCW2', 'QFCW2', '60', '9742', 1, 'QF-CW', 'QF-CWL1', 4, 1),
                    ('QFCW3', 'QFCW3', '59', '9743', 0, 'QF-CW', 'QF-CWL2', 7, 2);
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""ManSerNum"") VALUES ('QFR-B1', 'Batch item with revisions', 'Y', 'N'),
                    ('QFR-B2', 'Batch item without revisions', 'Y', 'N'), ('QFR-S1', 'Serial item with revisions', 'N', 'Y');
                INSERT INTO ""@CT_PF_IDT1"" (""Code"", ""LineId"", ""U_ParentItemCode"", ""U_Code"", ""U_Description"", ""U_Default"")
                    VALUES ('QFR-B1', 1, 'QFR-B1', 'A', 'Rev A', 'Y'), ('QFR-B1', 2, 'QFR-B1', 'B', 'Rev B', 'N'), ('QFR-S1', 1, 'QFR-S1', 'A', 'Rev A', 'Y');");

            // The catch weights the documents recorded for the batch, not those of another batch of the item.
            var boxes = Put("api/BatchSerialInfo/GetBatchCatchWeightBox?pageSize=100", "{\"Header\":[" + P("TransactionWMS", (int)TransactionWMS.BatchSerialInfo) + "," +
                P("ItemCode", "QF-CW") + "," + P("DistNumber", "QF-CWL1") + "," + P("Type", "BN") + "]}");
            // Only QF-CWL1's two rows come back, in the order 9741 then 9742.
            Assert.Equal(new[] { "9741", "9742" }, ServiceHost.Column(boxes, "DocEntry"));
            // Parsing and printing in the invariant culture lets 12.5 and 4 compare as text
            // whatever numeric form the service sends.
            Assert.Equal(new[] { "12.5", "4" }, ServiceHost.Column(boxes, "Quantity").Select(q => double.Parse(q, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Equal(new[] { "3", "1" }, ServiceHost.Column(boxes, "QuantityCatchWeight").Select(q => double.Parse(q, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // A batch item with revisions once, not one without revisions nor a serial item.
            var items = ServiceHost.Column(Put("api/Items/GetListRevisionItems?pageSize=1000", "{\"Header\":[" + P("TransactionWMS", (int)TransactionWMS.BatchSerialInfo) + "]}"), "ItemCode");
            // QFR-B1 has two revision rows, but Assert.Single fails unless it is listed exactly
            // once.
            Assert.Single(items, "QFR-B1");
            Assert.DoesNotContain("QFR-B2", items);
            Assert.DoesNotContain("QFR-S1", items);
        }
    }
}
