using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A53 user-defined fields: the form of a table's fields, their values saved onto a pick list.</summary>
    public class UdfTests
    {
        private static readonly Lazy<string> Token = new Lazy<string>(Register);

        [Fact]
        public void FormListsTheTablesFieldsAndSaveWritesValidValuesOntoThePickList()
        {
            var client = Client(Token.Value);
            TestDatabase.Execute(@"ALTER TABLE ""OPKL"" ADD COLUMN IF NOT EXISTS ""U_A53Note"" varchar(20);
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"") VALUES (953001, 'A53');
                INSERT INTO ""CUFD"" (""TableID"", ""FieldID"", ""AliasID"", ""Descr"", ""TypeID"") VALUES ('OPKL', 953, 'A53Note', 'A53 note', 'A');
                INSERT INTO ""UFD1"" (""TableID"", ""FieldID"", ""IndexID"", ""FldValue"", ""Descr"") VALUES ('OPKL', 953, 0, 'OK', 'Checked'), ('OPKL', 953, 1, 'NO', 'Not checked')");
            var owner = Header(("TransactionWMS", 0), ("PickAbsEntry", 953001));
            var form = client.PutAsync("api/udf/A53?table=OPKL&objectCode=", new StringContent(owner, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("\"BindField\":\"U_A53Note\"", form);

            string Save(string value)
            {
                var field = "[{\"Name\":\"U_A53Note\",\"Value\":\"" + value + "\"}]";
                var udf = Header(("Table", "OPKL"), ("ObjectCode", ""), ("Id", "A53"), ("U_A53Note", value)).TrimEnd('}') + ",\"UserFields\":" + field + ",\"BusinessObject\":{\"Header\":[{\"Name\":\"U_A53Note\"}]}}";
                return client.PutAsync("api/udf/save", new StringContent("{\"BusinessItems\":[" + owner + "," + udf + "]}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            Assert.Contains("Value 'MAYBE' is not valid for field U_A53Note", Save("MAYBE"));
            Assert.Contains("\"UserFields\":[{\"Name\":\"U_A53Note\",\"Value\":\"OK\"", Save("OK"));
            Assert.Equal("OK", CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value).ExecuteScalar<string>(@"SELECT ""U_A53Note"" FROM ""OPKL"" WHERE ""AbsEntry"" = 953001"));
        }
    }
}
