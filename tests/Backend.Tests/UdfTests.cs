/*
 * Integration tests for the user-defined field endpoints, run against a seeded test database. Each
 * test inserts field definitions into CUFD, valid values into UFD1 and matching U_ columns, then
 * asks api/udf/{id} for a form and sends values to api/udf/save. The body of each call is an
 * "owner" object that identifies the record. The save call gets the owner first in BusinessItems,
 * followed by the field item. Results are checked both in the API responses and by reading the
 * column directly through the same token's connection.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A53 user-defined fields: the form of a table's fields, their values saved onto a pick list.</summary>
    public class UdfTests
    {
        /// <summary>
        /// Registered once, on first use, and then shared by every test in the class. The same
        /// token authenticates the HTTP client and opens the direct database connection.
        /// </summary>
        private static readonly Lazy<string> Token = new Lazy<string>(Register);

        [Fact]
        public void FormListsTheTablesFieldsAndSaveWritesValidValuesOntoThePickList()
        {
            var client = Client(Token.Value);
            // The CUFD alias A53Note is paired with the column U_A53Note, and the form is expected
            // to bind to that name. UFD1 gives the field two valid values, OK and NO.
            TestDatabase.Execute(@"ALTER TABLE ""OPKL"" ADD COLUMN IF NOT EXISTS ""U_A53Note"" varchar(20);
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"") VALUES (953001, 'A53');
                INSERT INTO ""CUFD"" (""TableID"", ""FieldID"", ""AliasID"", ""Descr"", ""TypeID"") VALUES ('OPKL', 953, 'A53Note', 'A53 note', 'A');
                INSERT INTO ""UFD1"" (""TableID"", ""FieldID"", ""IndexID"", ""FldValue"", ""Descr"") VALUES ('OPKL', 953, 0, 'OK', 'Checked'), ('OPKL', 953, 1, 'NO', 'Not checked')");
            // Transaction 0 plus the pick list's AbsEntry tells the endpoint which OPKL row the
            // fields belong to.
            var owner = Header(("TransactionWMS", 0), ("PickAbsEntry", 953001));
            var form = client.PutAsync("api/udf/A53?table=OPKL&objectCode=", new StringContent(owner, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("\"BindField\":\"U_A53Note\"", form);

            // Builds the field item by hand rather than from the form. TrimEnd('}') strips the
            // closing brace of the header JSON so that UserFields and BusinessObject can be added
            // as further properties. The final brace of the appended text closes the object again.
            string Save(string value)
            {
                var field = "[{\"Name\":\"U_A53Note\",\"Value\":\"" + value + "\"}]";
                var udf = Header(("Table", "OPKL"), ("ObjectCode", ""), ("Id", "A53"), ("U_A53Note", value)).TrimEnd('}') + ",\"UserFields\":" + field + ",\"BusinessObject\":{\"Header\":[{\"Name\":\"U_A53Note\"}]}}";
                return client.PutAsync("api/udf/save", new StringContent("{\"BusinessItems\":[" + owner + "," + udf + "]}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            // MAYBE is neither OK nor NO, so the save is refused with a message naming both the
            // value and the field.
            Assert.Contains("Value 'MAYBE' is not valid for field U_A53Note", Save("MAYBE"));
            Assert.Contains("\"UserFields\":[{\"Name\":\"U_A53Note\",\"Value\":\"OK\"", Save("OK"));
            // Reads the column outside the API to confirm the accepted value was actually written
            // to row 953001.
            Assert.Equal("OK", CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value).ExecuteScalar<string>(@"SELECT ""U_A53Note"" FROM ""OPKL"" WHERE ""AbsEntry"" = 953001"));
        }

        /// A sales return's line UDFs (RDR1 form) are read from the delivery line the return line came from: a delivery line with nothing
        /// left to return is not listed, so the return's line 0 is the delivery's line 1.
        [Fact]
        public void AReturnLinesUdfsAreReadFromItsDeliveryLine()
        {
            var client = Client(Token.Value);
            TestDatabase.Execute(@"ALTER TABLE ""DLN1"" ADD COLUMN IF NOT EXISTS ""U_A53Lot"" varchar(20);
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A53-R1', 'A53 returned'), ('A53-R2', 'A53 kept');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A53R', 'A53 returns');
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (953201, 953201, 'C-A53');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""WhsCode"", ""U_A53Lot"") VALUES
                    (953201, 0, 'A53-R1', 2, 0, 0, 'A53R', 'LINE-0'), (953201, 1, 'A53-R2', 3, 3, 3, 'A53R', 'LINE-1');
                INSERT INTO ""CUFD"" (""TableID"", ""FieldID"", ""AliasID"", ""Descr"", ""TypeID"") VALUES ('RDR1', 955, 'A53Lot', 'A53 lot', 'A')");
            // The finally block removes only the RDR1 field definition, whether or not the
            // assertions pass. The other seeded rows stay in place.
            try
            {
                // The return's view, as a sales return (the RDR1 form's transaction), takes the delivery's lines.
                var view = JObject.Parse(client.GetAsync("api/workflows/ReturnFromDelivery?subMenuName=ReturnDeliverySubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                // Overwrites the view's transaction with the SalesReturn enum value, cast to int,
                // so the lines are read as a sales return.
                view["Header"].First(p => (string)p["Name"] == "TransactionWMS")["Value"] = (int)CylaLia.Tools.Documents.TransactionWMS.SalesReturn;
                var owner = client.PutAsync("api/Return/GetDeliveryItemListLine/953201", new StringContent(view.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                Assert.Equal("A53-R2", (string)JObject.Parse(owner)["Childs"][0]["Properties"].Single()["Properties"].First(p => (string)p["Name"] == "ItemCode")["Value"]);
                // wmsLineNum=0 selects the return's first line, and the line list just returned is
                // sent as the owner.
                var form = JObject.Parse(client.PutAsync("api/udf/A53R?table=RDR1&objectCode=&wmsLineNum=0", new StringContent(owner, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("LINE-1", (string)form["DataBinding"]["Object"]["Header"].First(p => (string)p["Name"] == "U_A53Lot")["Value"]);
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""CUFD"" WHERE ""TableID"" = 'RDR1' AND ""FieldID"" = 955"); }
        }

        /// From the pick list's UDF step (its fields in the header, marked as user fields): a value not among the field's valid values is refused, a valid one is saved.
        [Fact]
        public void TheUdfStepsHeaderFieldsAreCheckedAgainstTheirValidValues()
        {
            var client = Client(Token.Value);
            // The row starts out as D1, and UFD1 allows D1, D2 and D3.
            TestDatabase.Execute(@"ALTER TABLE ""OPKL"" ADD COLUMN IF NOT EXISTS ""U_DockDoor"" varchar(10);
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"", ""U_DockDoor"") VALUES (953101, 'A53 dock', 'D1');
                INSERT INTO ""CUFD"" (""TableID"", ""FieldID"", ""AliasID"", ""Descr"", ""TypeID"") VALUES ('OPKL', 954, 'DockDoor', 'Dock door', 'A');
                INSERT INTO ""UFD1"" (""TableID"", ""FieldID"", ""IndexID"", ""FldValue"", ""Descr"") VALUES ('OPKL', 954, 0, 'D1', 'Door 1'), ('OPKL', 954, 1, 'D2', 'Door 2'), ('OPKL', 954, 2, 'D3', 'Door 3')");
            var owner = Header(("TransactionWMS", 0), ("PickAbsEntry", 953101));
            // Unlike the first test, this one saves the form object it received, after editing it.
            var step = (JObject)JObject.Parse(client.PutAsync("api/udf/PickHdr?table=OPKL&objectCode=", new StringContent(owner, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
            string Save(string value)
            {
                // Mutates the same JObject each time, so every save sends the latest value.
                step["Header"].First(p => (string)p["Name"] == "U_DockDoor")["Value"] = value;
                return client.PutAsync("api/udf/save", new StringContent("{\"BusinessItems\":[" + owner + "," + step + "]}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            string Stored() => CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value).ExecuteScalar<string>(@"SELECT ""U_DockDoor"" FROM ""OPKL"" WHERE ""AbsEntry"" = 953101");
            Assert.Contains("Value 'D9' is not valid for field U_DockDoor", Save("D9"));
            // The refused D9 leaves the stored D1 untouched.
            Assert.Equal("D1", Stored());
            // The response is not checked here; the column read that follows is the test.
            Save("D2");
            Assert.Equal("D2", Stored());
        }
    }
}
