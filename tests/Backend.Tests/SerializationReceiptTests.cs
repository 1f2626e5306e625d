using System;
using System.Net;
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
        private static readonly Lazy<string> Token = new Lazy<string>(() =>
        {
            var token = Register();
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), CylaLia.Connection.ConnectionManager.Manager.GetConnection(token), token);
            return token;
        });

        [Fact]
        public void ScannedBinThenReceiptPostsTheBatchesAgainstTheOrderAndClosesTheDocumentUnlessTheOrderDoesNotFit()
        {
            var client = Client(Token.Value);
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A17W', 'A17', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (97001, 'A17W-01', 'A17W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A17-I', 'A17 item', 'Y');
                INSERT INTO ""OCRD"" (""CardCode"", ""CardName"", ""CardType"") VALUES ('A17-V', 'A17 vendor', 'S');
                INSERT INTO ""OPOR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (97017, 97017, 22, 'A17-V');
                INSERT INTO ""POR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""WhsCode"") VALUES (97017, 0, 22, 'A17-I', 10, 10, 'A17W');
                INSERT INTO ""@CT_SR_OSDO"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_CardCode"", ""U_BaseType"", ""U_BaseEntry"") VALUES (97017, 1, 'AC', 'A17-V', '20', 97017);
                INSERT INTO ""@CT_SR_OSDB"" (""Code"", ""U_BaseEntry"", ""U_ItemCode"", ""U_DistNumber"", ""U_Quantity"") VALUES ('A17-1', 97017, 'A17-I', 'A17-B1', 2), ('A17-2', 97017, 'A17-I', 'A17-B2', 3);
                INSERT INTO ""@CT_SR_OSMD"" (""Code"", ""U_SN"", ""U_ItemCode"", ""U_DistNumber"", ""U_LStatus"") VALUES ('A17-S1', 'A17-SN1', 'A17-I', 'A17-B1', 1)");
            var scanned = Put(client, "api/SerializationReceipt/Scanner", "{\"ScannerData\":{\"RawData\":\"A17W-01\"},\"BusinessItem\":" + Header(("DocEntry", 97017)) + "}");
            Assert.Equal(new[] { "A17W", "A17W-01" }, new[] { Column(new JArray(scanned), "WhsCode")[0], Column(new JArray(scanned), "BinCode")[0] });

            string Save(string cardCode, string binCode) => client.PostAsync("api/SerializationReceipt/SaveReceiptDocument?printerName=", new StringContent(Header(("DocEntry", 97017), ("WhsCode", "A17W"),
                ("BinCode", binCode), ("CardCode", cardCode), ("BaseDocumentType", 20)), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("Field 'Bin location' is required", Save("A17-V", ""));
            Assert.Contains("The linked document with the serialization document has incorrect data", Save("A17-X", "A17W-01"));
            Assert.Equal("Serialization Receipt Document successfuly receipt", Save("A17-V", "A17W-01"));

            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value);
            Assert.Equal("A17-B1 2 97001 22 97017;A17-B2 3 97001 22 97017", connection.ExecuteScalar<string>(@"SELECT STRING_AGG(B.""DistNumber"" || ' ' || CAST(CAST(Q.""OnHandQty"" AS int) AS varchar) || ' ' || Q.""BinAbs"" || ' ' || L.""BaseType"" || ' ' || L.""BaseEntry"", ';' ORDER BY B.""DistNumber"")
                FROM ""OBTN"" B JOIN ""OBBQ"" Q ON Q.""SnBMDAbs"" = B.""AbsEntry"" JOIN ""PDN1"" L ON L.""ItemCode"" = B.""ItemCode"" JOIN ""OPDN"" D ON D.""DocEntry"" = L.""DocEntry"" AND D.""CardCode"" = 'A17-V'
                WHERE B.""ItemCode"" = 'A17-I' AND L.""Quantity"" = Q.""OnHandQty"""));
            Assert.Equal("CL 5 A17W-01", connection.ExecuteScalar<string>(@"SELECT D.""U_Status"" || ' ' || S.""U_LStatus"" || ' ' || S.""U_BinCode"" FROM ""@CT_SR_OSDO"" D, ""@CT_SR_OSMD"" S WHERE D.""DocEntry"" = 97017 AND S.""Code"" = 'A17-S1'"));
        }
    }
}
