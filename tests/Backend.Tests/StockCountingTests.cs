using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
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

        [Fact]
        public void WmsCountingHeaderIsAddedOnceUnderItsNameAndListed()
        {
            var client = Client(Token.Value);
            HttpResponseMessage Add(string name) => client.PostAsync("api/stockcountingwms/addheader?headerName=" + name, new StringContent(Header(("TransactionWMS", 0)), Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.Created, Add("A46-COUNT").StatusCode);
            Assert.Contains("Stock counting with that name already exists", Add("A46-COUNT").Content.ReadAsStringAsync().Result);
            Assert.Contains("Stock counting name cannot be empty", Add("").Content.ReadAsStringAsync().Result);
            var names = Column(Put(client, "api/stockcountingwms/list?pageSize=1000", Header(("TransactionWMS", 0))), "Name");
            Assert.Single(names, n => n == "A46-COUNT");
        }
    }
}
