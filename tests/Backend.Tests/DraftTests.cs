using System;
using System.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A52 drafts.</summary>
    public class DraftTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void DraftListShowsOpenDraftsOfTheTransactionsObjectType()
        {
            TestDatabase.Execute(@"INSERT INTO ""ODRF"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES
                (952001, 952001, 15, 'O', 'A52-C'), (952002, 952002, 15, 'C', 'A52-C'), (952003, 952003, 13, 'O', 'A52-C')");
            var rows = Put(Client(Token.Value), "api/Drafts/GetDraftList?pageSize=1000", Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PurchaseDeliveryNote)));
            var entries = Column(rows, "DocEntry").Zip(Column(rows, "CardCode"), (e, c) => c == "A52-C" ? e : null).Where(e => e != null);
            Assert.Equal(new[] { "952001" }, entries);
        }
    }
}
