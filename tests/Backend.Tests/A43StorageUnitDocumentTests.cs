/*
 * Two tests cover the storage unit routes: putting a licence plate into a unit and changing a
 * unit's status by SSCC, then posting a unit to api/StorageUnits and reading it back by the
 * DocEntry in the answer. The fixture rows come from SQL built by Unit, and the bodies are built
 * with ServiceHost.Header from name and value pairs.
 */
using System.Net.Http;
using System.Text;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Job A43 (SU document API): a licence plate put into a storage unit, its status changed.</summary>
    public class A43StorageUnitDocumentTests
    {
        /// A unit row (inside parent when given; parent then holds it as an "SU" content row).
        private static string Unit(string code, string sscc, string parent) => $@"
            INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                VALUES ('{code}', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), '{code}', '{sscc}', 'O', 'A43W', 0, '{parent}', now(), 1200);"
            + (parent == "" ? "" : $@"INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"") VALUES ('{parent}', 0, '{code}', 1, 'SU');");

        /// <summary>
        /// Each call uses a new registered client and returns the body text whatever the status, so
        /// the tests check only the text.
        /// </summary>
        private static string Post(string route, string json) =>
            ServiceHost.Client(ServiceHost.Register()).PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

        [Fact]
        public void A43_NewLicensePlateAndChangeStatus()
        {
            // The seed has parent A43-P already holding A43-C1 as one SU content row, and a free
            // plate A43-LP with SSCC A43-SSCC.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" LIKE 'A43-%'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" LIKE 'A43-%';"
                + Unit("A43-P", "", "") + Unit("A43-C1", "", "A43-P") + Unit("A43-LP", "A43-SSCC", ""));

            Assert.Contains(@"""SUCode"":""A43-LP""", Post("NewLicensePlate", @"{""Code"":""A43-P"",""NewElement"":" + ServiceHost.Header(("Code", "A43-LP"), ("StorageUnitID", "A43-LP"), ("SSCC", "A43-SSCC")) + "}"));
            Assert.Equal("A43-P", TestDatabase.Scalar(@"SELECT ""U_Parent"" FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'A43-LP'"));
            // The seeded A43-C1 row plus the new row for A43-LP make 2.
            Assert.Equal(2L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'A43-P' AND ""U_ItemType"" = 'SU'"));

            // The unit is found by its SSCC, and the answer carries U_Status with the value C.
            Assert.Contains(@"""U_Status"",""Value"":""C""", Post("ChangeStatus", @"{""SSCC"":""A43-SSCC"",""Status"":""C""}"));
            Assert.Equal("C", TestDatabase.Scalar(@"SELECT ""U_Status"" FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'A43-LP'"));
            // An unknown SSCC is answered with this plain message, compared whole.
            Assert.Equal("Could not find Container/License Plate A43-NONE", Post("ChangeStatus", @"{""SSCC"":""A43-NONE"",""Status"":""C""}"));
        }

        [Fact]
        public void A43_APostedUnitIsWrittenAndReadBackByItsDocEntry()
        {
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'A43-N1'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'A43-N1';");
            // The DocEntry of the created unit is kept to read it back below.
            var created = Newtonsoft.Json.Linq.JObject.Parse(Post("api/StorageUnits", ServiceHost.Header(("Code", "A43-N1"), ("SUCode", "A43-N1"), ("SSCC", "A43-SSCC-N1"), ("Status", "O"), ("WhsCode", "A43W"))));
            // The row is found by U_Code, warehouse and status, so those body values must all
            // reach the stored unit.
            Assert.Equal("A43-SSCC-N1", TestDatabase.Scalar(@"SELECT ""U_SSCC"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'A43-N1' AND ""U_WhsCode"" = 'A43W' AND ""U_Status"" = 'O'"));
            var read = ServiceHost.Client(ServiceHost.Register()).GetAsync("api/StorageUnits/" + created["DocEntry"]).Result;
            // Read by its DocEntry, the unit shows its SSCC as a Value.
            Assert.Contains(@"""Value"":""A43-SSCC-N1""", read.Content.ReadAsStringAsync().Result);
        }
    }
}
