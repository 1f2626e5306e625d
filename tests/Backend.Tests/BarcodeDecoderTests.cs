/*
 * Exercises the barcode decoder routes end to end. A decoder whose one rule is an SQL query is
 * saved, found in the list, run on a test scan and assigned to a transaction. Each step feeds the
 * next through the Code the service returns. The last call shows that an assignment to an unknown
 * decoder is refused.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A7 barcode decoder settings, assignment and test scan.</summary>
    public class BarcodeDecoderTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void DecoderWithSqlRuleIsSavedTestedAndAssigned()
        {
            var client = ServiceHost.Client(Token.Value);
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"") VALUES ('A7-I', 'A7 item', 'A7-EAN')");
            StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");
            // The rule's SQL contains @DistNumber and @Barcode. In the test run, @Barcode becomes
            // the scanned A7-EAN, which finds item A7-I, and @DistNumber becomes the business
            // item's DistNumber. The result is "(01)A7-I(10)A7-LOT".
            var saved = JObject.Parse(client.PutAsync("api/BarcodeDecoder/Save", Json(@"{""Name"":""A7"",""Type"":0,""Rules"":[{""$type"":""BarcodeSQLRule"",""SQL"":""SELECT '(01)' || \""ItemCode\"" || '(10)' || '@DistNumber' FROM \""OITM\"" WHERE \""CodeBars\"" = '@Barcode'""}]}")).Result.Content.ReadAsStringAsync().Result);
            var code = (string)saved["Code"];
            Assert.Contains(code, JArray.Parse(client.GetAsync("api/BarcodeDecoder/GetAllDecoders").Result.Content.ReadAsStringAsync().Result).Select(d => (string)d["Code"]));

            var result = JObject.Parse(client.PutAsync($"api/BarcodeDecoder/RunTestWithBusinessItem?Code={code}&barcode=A7-EAN", Json(@"{""Header"":[{""Name"":""DistNumber"",""Value"":""A7-LOT""}]}")).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("(01)A7-I(10)A7-LOT", (string)result["ProcessedBarcode"]);
            // Values holds the decoded parts keyed by application identifier, so "10" gives the
            // lot.
            Assert.Equal("A7-LOT", (string)result["Values"]["10"]);

            var assignment = JObject.Parse(client.PutAsync("api/BarcodeDecoder/SaveAssignment", Json(@"{""DecoderCode"":""" + code + @""",""Transaction"":""A7T""}")).Result.Content.ReadAsStringAsync().Result);
            // The lookup uses WMSTransaction A7T, the transaction the assignment was saved for;
            // WMSFormId F1 is sent as well.
            var current = JObject.Parse(client.PutAsync("api/BarcodeDecoder/GetCurrentDecoder?WMSTransaction=A7T&WMSFormId=F1", Json("{}")).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(code, (string)current["Decoder"]["Code"]);
            Assert.Equal((string)assignment["Code"], (string)current["Assignment"]["Code"]);
            // Only the non-OK status is checked; no body is read.
            Assert.NotEqual(HttpStatusCode.OK, client.PutAsync("api/BarcodeDecoder/SaveAssignment", Json(@"{""DecoderCode"":""A7-NONE""}")).Result.StatusCode);
        }
    }
}
