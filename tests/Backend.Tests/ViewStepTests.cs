using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Backend.Tests
{
    public class ViewStepTests
    {
        private static string Body(HttpResponseMessage r) => ((int)r.StatusCode) + " " + r.Content?.ReadAsStringAsync().Result;
        private static HttpResponseMessage Put(HttpClient c, string route, string json) => c.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;

        [Fact]
        public void Probe()
        {
            var token = InventoryTransferTests.Login();
            var c = ServiceHost.Client(token);
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" LIKE 'V18-%'; DELETE FROM ""OITW"" WHERE ""ItemCode"" LIKE 'V18-%'; DELETE FROM ""OWHS"" WHERE ""WhsCode"" LIKE 'V18%';
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"", ""ManBtchNum"") VALUES ('V18-I', 'V18 item', 'pcs', 'N'), ('V18-B', 'V18 batch item', 'pcs', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('V18A', 'V18A');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('V18-I', 'V18A', 7), ('V18-B', 'V18A', 5);");
            var log = new StringBuilder();
            void P(string name, Func<HttpResponseMessage> f) { try { var b = Body(f()); log.AppendLine(name + ": " + b.Substring(0, Math.Min(600, b.Length))); } catch (Exception e) { log.AppendLine(name + ": EX " + e.Message); } }
            P("A1 init", () => c.GetAsync("api/Initializations").Result);
            P("A3 batchserialinfo", () => c.GetAsync("api/Workflows/BatchesSerialsInfo").Result);
            P("A3 common", () => Put(c, "api/common/workflows/addinventoryitemtolist", ServiceHost.Header(("WhsCode", "V18A"))));
            P("A12 scan", () => Put(c, "api/whsinfo/scan/item", "{\"ScannerData\":{\"RawData\":\"V18-I\"},\"BusinessItem\":{\"Header\":[]}}"));
            P("A13 additem", () => Put(c, "api/Items/Scanner/AddItem", "{\"ScannerData\":{\"RawData\":\"V18-I\"},\"BusinessItem\":" + ServiceHost.Header(("TransactionWMS", 0), ("WhsCode", "V18A")) + "}"));
            P("A53 udf", () => Put(c, "api/udf/V18?table=OITM&objectCode=", ServiceHost.Header(("TransactionWMS", 0))));
            P("A54 dims", () => Put(c, "api/dimensions", "{}"));
            P("A54 linefields", () => Put(c, "api/SAPLineAdditionalFields?key=x", "{}"));
            P("A54 series", () => Put(c, "api/documentseries/GetDocumentSeries", ServiceHost.Header(("TransactionWMS", 0))));
            P("A6 image", () => c.GetAsync("api/resources/images/png/SUInfo").Result);
            P("A15 batches", () => Put(c, "api/BatchNumbers/GetBatchListForWhsAndItem", "{\"BusinessItems\":[" + ServiceHost.Header(("TransactionWMS", 0)) + "," + ServiceHost.Header(("ItemCode", "V18-B"), ("WhsCode", "V18A"), ("BinAbs", 0)) + "]}"));
            P("A45 itemdetails", () => Put(c, "api/stockcounting/workflow/itemdetails?lineNum=0", ServiceHost.Header(("DocEntry", 1), ("Quantity", 1))));
            P("A40 suinfo", () => c.GetAsync("api/Workflows/SUInfo").Result);
            P("A39 newsu", () => Put(c, "api/su/newsu", "{}"));
            File.WriteAllText("/tmp/views/probe.txt", log.ToString());
        }
    }
}
