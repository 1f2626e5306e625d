/*
 * Caches one custom-configuration reader per connection in a weak table, so an entry goes away
 * with its connection, and hands out a new writer on each call. CustomConfigWriterDB.Update
 * removes the reader, so the next GetReader reads the table afresh.
 */
using System.Runtime.CompilerServices;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;

namespace CylaLia.Base.CustomConfig
{
    /// The custom-configuration reader of each connection, read from "@CT_WMS_OCCT" once and kept until removed.
    public static class CustomConfigurationManager
    {
        public const string TableName = "@CT_WMS_OCCT";
        private static readonly ConditionalWeakTable<WMSConnection, ICustomConfigReaderDB> readers = new ConditionalWeakTable<WMSConnection, ICustomConfigReaderDB>();

        public static ICustomConfigReaderDB GetReader(WMSConnection conn)
        {
            // Creates the reader only on a connection's first request; later calls return the same
            // one.
            lock (readers) return readers.GetValue(conn, c => new CustomConfigReaderDB(c, TableName));
        }

        public static ICustomConfigWriterDB GetWriter(WMSConnection conn) => new CustomConfigWriterDB(conn, TableName);

        public static void RemoveCustomConfigurationReader(WMSConnection conn)
        {
            lock (readers) readers.Remove(conn);
        }
    }
}
