/*
 * Tests the bin-location scan and fill endpoints over HTTP against rows the test seeds in the
 * warehouse (OWHS) and bin (OBIN) tables. One lazily registered token serves the whole class. The
 * test builds a client with it, seeds the rows, sends PUT requests with JSON business items, and
 * reads named values from the Header array of each reply.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A9 scan a bin location, fill its code; A10 warehouse and bin lists.</summary>
    public class BinLocationTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        /// <summary>
        /// Wraps a JSON string as a UTF-8 application/json body. Callers build the JSON by
        /// concatenation, so an inserted value containing a quote would break the body.
        /// </summary>
        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>
        /// Returns the Value of the first Header property with the given Name, or null when there
        /// is none, so a missing property shows up as a failed equality rather than an exception.
        /// </summary>
        private static string Value(JToken item, string name)
        {
            foreach (var p in item["Header"]) if ((string)p["Name"] == name) return (string)p["Value"];
            return null;
        }

        [Fact]
        public void ScanBinResolvesBinCodeOrBarcodeAndRejectsUnknownOrShared()
        {
            var client = ServiceHost.Client(Token.Value);
            // BC9001 is the barcode of one bin only. BC9SHARED is the barcode of one bin in each
            // warehouse, so only a warehouse filter can tell those two bins apart.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A9W', 'A9', 'Y'), ('A9X', 'A9 X', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"", ""BarCode"") VALUES (99001, 'A9W-01', 'A9W', 'BC9001'), (99002, 'A9W-02', 'A9W', 'BC9SHARED'), (99003, 'A9X-01', 'A9X', 'BC9SHARED');");
            // The scanned value goes into both the query string and RawData. whs fills the WhsCode
            // header, and an empty string means no warehouse is given.
            JToken Scan(string raw, string whs) => JToken.Parse(client.PutAsync("api/binlocations/scanbin?scannerValue=" + raw,
                Json("{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":{\"Header\":[{\"Name\":\"WhsCode\",\"Value\":\"" + whs + "\"}]}}")).Result.Content.ReadAsStringAsync().Result);

            // A unique barcode resolves without a warehouse: BC9001 gives AbsEntry 99001.
            Assert.Equal("99001", Value(Scan("BC9001", ""), "BinAbsEntry"));
            // Limited to A9W, the shared barcode matches only bin 99002. Here the entry is read
            // from the BinAbs header.
            Assert.Equal("99002", Value(Scan("BC9SHARED", "A9W"), "BinAbs"));
            // Without a warehouse, BC9SHARED matches bins 99002 and 99003, so the scan is refused
            // instead of one bin being picked.
            Assert.Contains("more than one bin location", Scan("BC9SHARED", "").ToString());
            Assert.Contains("Invalid Bin Code or barcode", Scan("NOPE9", "").ToString());

            // fillbincode works the other way round: given BinAbs 99003, it returns that bin's
            // code.
            var filled = JToken.Parse(client.PutAsync("api/binlocations/fillbincode", Json("{\"Header\":[{\"Name\":\"BinAbs\",\"Value\":99003}]}")).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("A9X-01", Value(filled, "BinCode"));
        }
    }
}
