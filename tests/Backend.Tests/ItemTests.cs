/*
 * Seeds two items, a plain one with 6 in stock and a catch-weight one, then queries the inventory
 * item list for warehouse A13W and adds a catch-weight item by scan during SU stock counting. Put
 * and Header come from ServiceHost through the static import.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A13 item lists and adding an item by scan.</summary>
    public class ItemTests
    {

        [Fact]
        public void InventoryItemListGivesTheWarehouseStockAndAddItemRefusesCatchWeightOnUnits()
        {
            var token = ServiceHost.RegisterWithScanner();
            // A13-CW is both batch-managed and catch-weight; only A13-I1 gets stock, 6 in A13W.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""U_CTCatchWeight"") VALUES ('A13-I1', 'A13 one', 'N', 'N'), ('A13-CW', 'A13 weighed', 'Y', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A13-I1', 'A13W', 6);");
            // The body carries two header items: one with TransactionWMS 0, and one with the
            // warehouse and the filter text, given in lower case.
            var rows = Put(ServiceHost.Client(token), "api/Items/GetListInventoryItems?pageSize=5000", "{\"BusinessItems\":[" + Header(("TransactionWMS", 0)) + "," + Header(("WhsCode", "A13W"), ("FilterText", "a13-i")) + "]}");
            // The filter "a13-i" must leave out A13-CW and find A13-I1.
            Assert.DoesNotContain(rows, r => (string)r["Header"].First(h => (string)h["Name"] == "ItemCode")["Value"] == "A13-CW");
            var row = rows.First(r => (string)r["Header"].First(h => (string)h["Name"] == "ItemCode")["Value"] == "A13-I1");
            Assert.Equal(6.0, (double)row["Header"].First(h => (string)h["Name"] == "OnHand")["Value"]);
            // Scanning A13-CW under SUStockCounting is refused, and the message names the item.
            var refused = Put(ServiceHost.Client(token), "api/Items/Scanner/AddItem", "{\"ScannerData\":{\"RawData\":\"A13-CW\"},\"BusinessItem\":"
                + Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.SUStockCounting), ("WhsCode", "A13W")) + "}");
            Assert.Contains("Adding Catch Weight item to SU is forbidden - (A13-CW)", refused.ToString());
        }
    }
}
