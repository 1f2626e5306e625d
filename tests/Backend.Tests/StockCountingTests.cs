using System;
using System.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A45 inventory counting (ERP), A46 WMS stock counting.</summary>
    public class StockCountingTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void CountingListShowsOpenCountingsOnly()
        {
            TestDatabase.Execute(@"INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Remarks"", ""Status"") VALUES (945001, 945001, 'A45 open', 'O'), (945002, 945002, 'A45 closed', 'C')");
            var rows = Put(Client(Token.Value), "api/stockcounting/list?pageSize=1000", Header(("TransactionWMS", 0)));
            var remarks = Column(rows, "Remarks").Where(r => r != null && r.StartsWith("A45")).ToArray();
            Assert.Equal(new[] { "A45 open" }, remarks);
        }
    }
}
