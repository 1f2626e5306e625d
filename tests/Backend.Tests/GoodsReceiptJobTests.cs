using System.Linq;
using Xunit;

namespace Backend.Tests
{
    /// Job tests that wait on a core change (whole JSON numbers as int: requests/core.md); left out of the test build until then.
    public partial class GoodsReceiptTests
    {
        /// A20: a received batch goes onto its line as a sub-line; a second scan of it adds to that sub-line.
        [Fact]
        public void A20_ReceivedBatchesAreAddedToTheLineOfTheReceiptWithoutBaseDocument()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GRN-B', 'Batch item', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GRN1', 'In') ON CONFLICT DO NOTHING;");
            string Item(string batch, double qty) => "{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"GRN-B\"},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"},{\"Name\":\"WMSLineNum\",\"Value\":0},"
                + "{\"Name\":\"Type\",\"Value\":\"BN\"},{\"Name\":\"BinEnabled\",\"Value\":false},{\"Name\":\"QuantityCatchWeight\",\"Value\":0},{\"Name\":\"Quantity\",\"Value\":" + qty + "},{\"Name\":\"DistNumber\",\"Value\":\"" + batch + "\"}]}";
            string doc = "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":" + (int)CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt + "},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"}],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[]}]}";
            var first = Put("api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + Item("GRN-B1", 3) + "]}");
            var placeholder = first.Content.ReadAsStringAsync().Result;
            Assert.True(first.IsSuccessStatusCode, placeholder);
            var line = Lines(Put("api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + placeholder + "," + Item("GRN-B1", 2) + "]}")).Single();
            Assert.Equal(5, double.Parse(Value(line, "Quantity")));
            Assert.Equal("5", Value(line["SubLines"].Single(), "Quantity"));
        }
    }
}
