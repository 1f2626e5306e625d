/*
 * Drives the packaging box routes. A scanned box lowers the header's ToScan count, and the same
 * box scanned again is refused. Finishing with a details item and a label item then saves the new
 * unit together with a box row marked as the last one.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A33_ScannedBoxesAreCountedOnceAndFinishingTheUnitSavesItWithItsBoxes()
        {
            // Two boxes are expected, none counted yet, and the Boxes child starts empty.
            string packing = Header(("BoxCount", 0), ("BoxQty", 2), ("ToScan", 2)).TrimEnd('}') + ",\"WorkflowID\":\"PPK-WF1\",\"Childs\":[{\"Id\":\"Boxes\",\"Properties\":[]}]}";
            // PlaceHolder holds an item with an empty header first and the packing document
            // second.
            string Scan(string box, string doc) => "{\"ScannerData\":{\"RawData\":\"" + box + "\",\"ScannerValue\":\"" + box + "\"},\"PlaceHolder\":{\"BusinessItems\":[{\"Header\":[]}," + doc + "]}}";

            var first = Send("api/packaging/boxes/scanbox", Scan("PPK-BOX1", packing));
            string text = first.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == first.StatusCode, text);
            // One box scanned lowers ToScan from 2 to 1.
            Assert.Equal(new[] { "1" }, Column(new JArray(JObject.Parse(text)), "ToScan"));
            // The reply from the first scan is sent back as the document, so PPK-BOX1 is already
            // in it and the repeat is refused.
            Assert.Contains("Box already scanned", Send("api/packaging/boxes/scanbox", Scan("PPK-BOX1", text)).Content.ReadAsStringAsync().Result);

            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPKW1', 'W PPKW1') ON CONFLICT DO NOTHING;");
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(TestDatabase.OpenConnection(), false, "CT_WMS_OSTU", "", "", "PPKW1");
            string suCode = su["SUCode"];
            string unit = Newtonsoft.Json.JsonConvert.SerializeObject(su);
            // The details item marks the unit selected with LogBoxes "Y" and carries the
            // serialized unit in LicensePlates.
            string details = "{\"WorkflowID\":\"PPK-WF2\",\"Header\":[],\"Childs\":[{\"Properties\":[{\"Properties\":[" + P("Selected", true) + "," + P("SUCode", suCode) + "," + P("LogBoxes", "Y") + "]}]}],\"LicensePlates\":[" + unit + "]}";
            // The label item lists PPK-BOX1 with LastBox set.
            string label = Header(("ToScan", 0), ("FromDetails", true)).TrimEnd('}') + ",\"WorkflowID\":\"PPK-WF3\",\"Childs\":[{\"Id\":\"Boxes\",\"Properties\":[{\"Properties\":[" + P("BoxID", "PPK-BOX1") + "," + P("LastBox", true) + "]}]}]}";
            var finish = Send("api/packaging/boxes/scanboxfinish", "{\"ScannerData\":{},\"PlaceHolder\":{\"BusinessItems\":[" + details + "," + label + "]}}");
            Assert.True(HttpStatusCode.OK == finish.StatusCode, finish.Content.ReadAsStringAsync().Result);
            // Exactly one stored unit row shows the unit was saved once.
            Assert.Equal(1L, TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{suCode}'"));
            Assert.Equal("Y", TestDatabase.Scalar($@"SELECT ""U_LastBox"" FROM ""@CT_WMS_OPBX"" WHERE ""U_SUCode"" = '{suCode}' AND ""U_BoxCode"" = 'PPK-BOX1'"));
        }

        /// <summary>
        /// JToken.FromObject writes booleans as true or false and strings quoted and escaped, so
        /// Value keeps its JSON type.
        /// </summary>
        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + JToken.FromObject(value).ToString(Newtonsoft.Json.Formatting.None) + "}";
    }
}
