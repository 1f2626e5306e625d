using System;
using System.Threading;
using CylaLia.Connection;
using SAPbobsCOM;

namespace CylaLia.Base.Extensions
{
    /// Work on a company connection one request at a time, and the result of a query.
    public static class TransferConnectionExtensions
    {
        /// Holds the connection's lock until the result is disposed (the same thread may take it again).
        public static IDisposable Lock(this WMSConnection connection)
        {
            Monitor.Enter(connection);
            return new Releaser(connection);
        }

        /// The rows of the query.
        public static Recordset GetRecordset(this WMSConnection connection, string sql) => connection.ExecuteQuery(sql);

        /// The first column of the first row as text, "" when there is no row.
        public static string GetValueOrDefault_String(this WMSConnection connection, Recordset records) =>
            records == null || records.EoF ? "" : Convert.ToString(records.Fields.Item(0).Value) ?? "";

        private sealed class Releaser : IDisposable
        {
            private object locked;

            public Releaser(object locked) => this.locked = locked;

            public void Dispose()
            {
                if (locked != null) Monitor.Exit(locked);
                locked = null;
            }
        }
    }
}
