/*
 * Drives the serialization receipt routes end to end over the in-memory pipeline against a seeded
 * test database. One test receives a serialization document's batches into a bin against a
 * purchase order. The other opens a document through the workflow screen with the serialization
 * add-on and its Service Layer switched on. Each test inserts its own rows with fixed keys, calls
 * the scan routes in the order the screen does (document or bin, then batches, then warehouse) and
 * saves. It then reads the resulting receipt, batch stock and document status straight from the
 * tables.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A17 serialization receipt: a serialization document's batches received against its purchase order.</summary>
    public class SerializationReceiptTests
    {
        /// Registered with its scanner's decoder, as the login gives it.
        private static readonly Lazy<string> Token = new Lazy<string>(RegisterWithScanner);

        [Fact]
        public void ScannedBinThenReceiptPostsTheBatchesAgainstTheOrderAndClosesTheDocumentUnlessTheOrderDoesNotFit()
        {
            var client = Client(Token.Value);
            // Seeds a bin-activated warehouse with bin 97001, purchase order 97017 with one line
            // of 10 open, and serialization document 97017 in status AC based on that order, with
            // batches A17-B1 ×2 and A17-B2 ×3 and one serial on A17-B1 in status 1.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A17W', 'A17', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (97001, 'A17W-01', 'A17W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A17-I', 'A17 item', 'Y');
                INSERT INTO ""OCRD"" (""CardCode"", ""CardName"", ""CardType"") VALUES ('A17-V', 'A17 vendor', 'S');
                INSERT INTO ""OPOR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (97017, 97017, 22, 'A17-V');
                INSERT INTO ""POR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""WhsCode"") VALUES (97017, 0, 22, 'A17-I', 10, 10, 'A17W');
                INSERT INTO ""@CT_SR_OSDO"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_CardCode"", ""U_BaseType"", ""U_BaseEntry"") VALUES (97017, 1, 'AC', 'A17-V', '20', 97017);
                INSERT INTO ""@CT_SR_OSDB"" (""Code"", ""U_BaseEntry"", ""U_ItemCode"", ""U_DistNumber"", ""U_Quantity"") VALUES ('A17-1', 97017, 'A17-I', 'A17-B1', 2), ('A17-2', 97017, 'A17-I', 'A17-B2', 3);
                INSERT INTO ""@CT_SR_OSMD"" (""Code"", ""U_SN"", ""U_ItemCode"", ""U_DistNumber"", ""U_LStatus"") VALUES ('A17-S1', 'A17-SN1', 'A17-I', 'A17-B1', 1)");
            // Scanning the bin code with only the document entry in the header resolves it to a
            // list of locations; the first one holds the warehouse and bin that the later saves
            // send.
            var scanned = Put(client, "api/SerializationReceipt/Scanner", "{\"ScannerData\":{\"RawData\":\"A17W-01\"},\"BusinessItem\":" + Header(("DocEntry", 97017)) + "}");
            Assert.Equal(new[] { "A17W", "A17W-01" }, new[] { Column(new JArray(scanned), "WhsCode")[0], Column(new JArray(scanned), "BinCode")[0] });

            // Posts a receipt header straight to the save route and returns the raw message text;
            // only vendor and bin vary between the three calls, while document, warehouse and base
            // type 20 stay fixed.
            string Save(string cardCode, string binCode) => client.PostAsync("api/SerializationReceipt/SaveReceiptDocument?printerName=", new StringContent(Header(("DocEntry", 97017), ("WhsCode", "A17W"),
                ("BinCode", binCode), ("CardCode", cardCode), ("BaseDocumentType", 20)), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            // The two refused saves run before the accepted one, which is the call that closes the
            // document: an empty bin code fails the required-field check, and vendor A17-X differs
            // from the document's and order's A17-V.
            Assert.Contains("Field 'Bin location' is required", Save("A17-V", ""));
            Assert.Contains("The linked document with the serialization document has incorrect data", Save("A17-X", "A17W-01"));
            Assert.Equal("Serialization Receipt Document successfuly receipt", Save("A17-V", "A17W-01"));

            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value);
            // A batch row survives the join only where a receipt line for vendor A17-V carries
            // exactly that batch's bin quantity. So the expected text says B1 got 2 and B2 got 3
            // into bin 97001, each line based on object type 22, entry 97017, the seeded purchase
            // order.
            Assert.Equal("A17-B1 2 97001 22 97017;A17-B2 3 97001 22 97017", connection.ExecuteScalar<string>(@"SELECT STRING_AGG(B.""DistNumber"" || ' ' || CAST(CAST(Q.""OnHandQty"" AS int) AS varchar) || ' ' || Q.""BinAbs"" || ' ' || L.""BaseType"" || ' ' || L.""BaseEntry"", ';' ORDER BY B.""DistNumber"")
                FROM ""OBTN"" B JOIN ""OBBQ"" Q ON Q.""SnBMDAbs"" = B.""AbsEntry"" JOIN ""PDN1"" L ON L.""ItemCode"" = B.""ItemCode"" JOIN ""OPDN"" D ON D.""DocEntry"" = L.""DocEntry"" AND D.""CardCode"" = 'A17-V'
                WHERE B.""ItemCode"" = 'A17-I' AND L.""Quantity"" = Q.""OnHandQty"""));
            // After the save the document is CL, and the serial seeded on A17-B1 with status 1 has
            // status 5 and the bin code it was received into.
            Assert.Equal("CL 5 A17W-01", connection.ExecuteScalar<string>(@"SELECT D.""U_Status"" || ' ' || S.""U_LStatus"" || ' ' || S.""U_BinCode"" FROM ""@CT_SR_OSDO"" D, ""@CT_SR_OSMD"" S WHERE D.""DocEntry"" = 97017 AND S.""Code"" = 'A17-S1'"));
        }

        [Fact]
        public void TheScreenOpensOnTheServiceLayerAndTheReceiptPostsItsSerialsAsTheAddOnsTransaction()
        {
            // A new token with its own registered connection and decoder, separate from the
            // class's shared Token.
            var token = RegisterWithScanner();
            // Warehouse A17S has no bin activation and document 97018 has base entry 0, so this
            // receipt has no purchase order; its batches A17-BA ×2 and A17-BB ×1 are matched by
            // three serial rows, and the OUSR row is the user the last step signs in as.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A17S', 'A17 serials');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A17-SA', 'A17 serialized A', 'Y'), ('A17-SB', 'A17 serialized B', 'Y');
                INSERT INTO ""OCRD"" (""CardCode"", ""CardName"", ""CardType"") VALUES ('A17-SV', 'A17 serials vendor', 'S');
                INSERT INTO ""@CT_SR_OSDO"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_CardCode"", ""U_BaseType"", ""U_BaseEntry"") VALUES (97018, 2, 'AC', 'A17-SV', '20', 0);
                INSERT INTO ""@CT_SR_OSDB"" (""Code"", ""U_BaseEntry"", ""U_ItemCode"", ""U_DistNumber"", ""U_Quantity"") VALUES ('A17-3', 97018, 'A17-SA', 'A17-BA', 2), ('A17-4', 97018, 'A17-SB', 'A17-BB', 1);
                INSERT INTO ""@CT_SR_OSMD"" (""Code"", ""U_ItemCode"", ""U_DistNumber"", ""U_LStatus"") VALUES ('A17-SA1', 'A17-SA', 'A17-BA', 1), ('A17-SA2', 'A17-SA', 'A17-BA', 1), ('A17-SB1', 'A17-SB', 'A17-BB', 1);
                INSERT INTO ""OUSR"" (""USERID"", ""USER_CODE"", ""U_NAME"", ""PASSWORD"") VALUES (97017, 'a17-clerk', 'A17 clerk', 'a17')");
            // Everything inside runs with the add-on setting on and the Service Layer address
            // pointing at the local server; both are reset in a finally even when an assertion
            // fails.
            WithSerializationAddOn(token, () =>
                {
                    var client = Client(token);
                    const string screen = "api/Workflows/SerializationReceiptDoc?subMenuName=SerializationInputDocSubMenu";
                    // The screen's data binding object is the business item that each document
                    // scan starts from.
                    var view = JObject.Parse(client.GetAsync(screen).Result.Content.ReadAsStringAsync().Result);
                    JToken Scan(string route, JToken item, string raw) => Put(client, route, "{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":" + item + "}");
                    // A number no listed document has is refused; the listed document opens.
                    Assert.Contains("Document not found", Scan("api/SerializationReceipt/Scanner/SerializationDoc", view["DataBinding"]["Object"], "8599").ToString());
                    // Scanning the listed number replaces the bound object with the opened
                    // document, which every later scan and the save pass along.
                    var item = Scan("api/SerializationReceipt/Scanner/SerializationDoc", view["DataBinding"]["Object"], "97018");
                    item = Put(client, "api/serialization/setdefaultvendor", item.ToString());
                    // Each batch is scanned with a prefix before its number, and the returned
                    // header's InternalBatch must hold the number alone; these answers are checked
                    // but not kept in item.
                    foreach (var batch in new[] { "A17-BA", "A17-BB" })
                        Assert.Equal(batch, (string)Scan("api/SerializationReceipt/ScannerSelectInternalBatch", item, "]C110" + batch)["Header"].First(p => (string)p["Name"] == "InternalBatch")["Value"]);
                    // The warehouse scan's answer is the item that gets saved.
                    item = Scan("api/SerializationReceipt/Scanner", item, "A17S");
                    Assert.Equal("Serialization Receipt Document successfuly receipt", client.PostAsync("api/SerializationReceipt/SaveReceiptDocument?printerName=",
                        new StringContent(item.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                    // Each serial gets one transaction line: A17-BA's quantity 2 gives A17-SA1 and
                    // A17-SA2, and A17-BB's 1 gives A17-SB1, three lines in all with object type
                    // 20 and warehouse A17S. The serial rows were seeded without U_SN, so the
                    // serials expected are their Codes.
                    Assert.Equal("20 A17-SA A17-SA1 A17S;20 A17-SA A17-SA2 A17S;20 A17-SB A17-SB1 A17S", TestDatabase.Scalar(@"SELECT STRING_AGG(T.""U_ObjType"" || ' ' || L.""U_ItemCode"" || ' ' || L.""U_SN"" || ' ' || L.""U_WhsCode"", ';' ORDER BY L.""U_SN"")
                        FROM ""@CT_SR_OSTR"" T JOIN ""@CT_SR_STR1"" L ON L.""DocEntry"" = T.""DocEntry"" JOIN ""OPDN"" D ON D.""DocEntry"" = T.""U_DocEntry"" WHERE D.""CardCode"" = 'A17-SV'"));

                    // A goods issue's serialization branch finds a scanned serial's item, batch and place in the add-on's master data.
                    var issue = Put(client, "api/goodsissue/scanner?scannerValue=" + Uri.EscapeDataString("]C121A17-SA2"), "{\"Header\":[{\"Name\":\"WhsCode\",\"Value\":\"A17S\"},{\"Name\":\"TransactionWMS\",\"Value\":"
                        + (int)CylaLia.Tools.Documents.TransactionWMS.GoodsIssue + "},{\"Name\":\"Series\",\"Value\":60}],\"Childs\":[{\"Properties\":[]}]}");
                    // The issue's first child must hold exactly one line, for item A17-SA in A17S
                    // with quantity 1, the place the receipt just put serial A17-SA2.
                    Assert.Equal("A17-SA A17S 1", string.Join(" ", new[] { "ItemCode", "WhsCode", "Quantity" }.Select(n => (string)issue["Childs"][0]["Properties"].Single()["Properties"].First(p => (string)p["Name"] == n)["Value"])));

                    // The Service Layer signs in only a user its company knows: a terminal whose password changed since its login gets the screen's own message.
                    var clerk = Guid.NewGuid().ToString("N");
                    // The clerk's connection is registered directly with password a17 under a new
                    // token, so no login check runs before the screen is requested.
                    CylaLia.Connection.ConnectionManager.Manager.Register(clerk, new CylaLia.Connection.WMSConnection(CylaLia.WMS.API.BusinessObjects.WMSBaseInfo.Manager, "a17-clerk", "a17", TestDatabase.Server, TestDatabase.Name, "", true), "a17-clerk");
                    // Only the company's user row changes; the registered connection still holds
                    // the old password.
                    TestDatabase.Execute(@"UPDATE ""OUSR"" SET ""PASSWORD"" = 'changed' WHERE ""USER_CODE"" = 'a17-clerk'");
                    Assert.Contains("Cannot connect to CylaLia AppEngine", Client(clerk).GetAsync(screen).Result.Content.ReadAsStringAsync().Result);
                });
        }
    }
}
