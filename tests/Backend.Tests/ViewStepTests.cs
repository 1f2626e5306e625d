using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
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
            BusinessItem Doc(TransactionWMS t, params (string, object)[] line)
            {
                var d = new BusinessItem(); d["TransactionWMS"] = (int)t; d["CardCode"] = "V18C"; d.WorkflowID = "X";
                var l = new SubBusinessItemContainer();
                l["ItemCode"] = "V18-I"; l["ItemName"] = "V18 item"; l["WhsCode"] = "V18A"; l["ToWhsCode"] = "V18A"; l["ManageType"] = "N"; l["Type"] = "None"; l["UoM"] = "pcs"; l["UOM"] = "pcs";
                l["Quantity"] = 0d; l["QuantityBaseUnits"] = 0d; l["OpenQuantity"] = 5d; l["Ordered"] = 5d; l["DisplayQty"] = "0/5"; l["NumPerMsr"] = 1d; l["WMSLineNum"] = 1; l["BaseDocEntry"] = 0; l["BaseDocLineNum"] = 0;
                foreach (var (n, v) in line) l[n] = v;
                d.Childs.Add(new SubBusinessItem { Id = "Items" }); d.Childs[0].Properties.Add(l);
                return d;
            }
            P("A18 grpo item", () => c.PutAsJsonAsync("api/GoodsReceiptPO/Workflow/GoodsReceiptPOItem?wmsLineNum=1", Doc(TransactionWMS.GoodsReceiptPO)).Result);
            P("A20 gr item", () => c.PutAsJsonAsync("api/GoodsReceipt/Workflow/GoodsReceiptItem?wmsLineNum=1", Doc(TransactionWMS.GoodsReceipt)).Result);
            P("A37 return item", () => c.PutAsJsonAsync("api/Return/Workflow/ReturnItem?wmsLineNum=1", Doc(TransactionWMS.Return)).Result);
            P("A29 pick item", () => c.PutAsJsonAsync("api/PickAndPack/Workflow/PickItem?wmsLineNum=1", Doc(TransactionWMS.PickList)).Result);
            P("A21 req details", () => c.PutAsJsonAsync("api/InventoryTransferRequest/Workflow/InvReqDetails?wmsLineNum=1", Doc(TransactionWMS.InventoryTransferRequest)).Result);
            P("A54 linefields2", () => c.PutAsJsonAsync("api/SAPLineAdditionalFields?key=x&wmsLineNum=1", Doc(TransactionWMS.GoodsReceiptPO)).Result);
            P("A39 option0", () => Put(c, "api/su/newsu?selectedOption=0", ServiceHost.Header(("WhsCode", "V18A"))));
            P("A39 standalone", () => Put(c, "api/su/newsu?selectedOption=0&creatorType=standalone", ServiceHost.Header(("WhsCode", "V18A"))));
            File.WriteAllText("/tmp/views/probe.txt", log.ToString());
        }
    }
}
