using System;
using System.Collections.Concurrent;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Base.Extensions;

namespace CylaLia.Base.Tools
{
    /// The semaphore of base documents (option ManagerSemaphorEnable): one terminal (address and WMS user) at a time works on a document.
    public class SemaphorTools
    {
        private readonly ConcurrentDictionary<string, string> holders = new ConcurrentDictionary<string, string>();

        public static SemaphorTools Manager { get; } = new SemaphorTools();

        private static string Company(WMSConnection conn) => conn.ServerName + "|" + conn.DatabaseName + "|";

        /// Takes the document (object type, DocEntry) for this terminal; throws when another terminal holds it.
        public void ToPassBySemaphorWithValidation(WMSConnection conn, string address, string user, string objectType, int docEntry)
        {
            if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerSemaphorEnable")) return;
            string terminal = address + "|" + user;
            string holder = holders.GetOrAdd(Company(conn) + objectType + "|" + docEntry, terminal);
            if (holder != terminal)
                throw new Exception(string.Format(conn.Translator().Translate("Document {0} is used by user {1}"), docEntry, holder.Substring(holder.IndexOf('|') + 1)));
        }

        /// Frees every document this terminal holds in the company.
        public void DecelerateSemaphorForUserAndDevId(WMSConnection conn, string address, string user)
        {
            string terminal = address + "|" + user;
            foreach (var key in holders.Where(h => h.Value == terminal && h.Key.StartsWith(Company(conn))).Select(h => h.Key).ToList())
                holders.TryRemove(key, out _);
        }

        /// Frees the documents of this object type that the connection's user holds, as the user is back on their list.
        public void RefreshSemaphor(WMSConnection conn, string objectType)
        {
            string prefix = Company(conn) + objectType + "|";
            foreach (var key in holders.Where(h => h.Key.StartsWith(prefix) && h.Value.EndsWith("|" + conn.WMSUserName)).Select(h => h.Key).ToList())
                holders.TryRemove(key, out _);
        }
    }
}
