using System;
using System.Threading;
using CylaLia.Connection;
using CylaLia.Tools.Translations;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Gives the document service of a pick list, and the pack service of the request being served.
    public static class PickAndPackFactory
    {
        private static readonly AsyncLocal<Func<WMSConnection>> current = new AsyncLocal<Func<WMSConnection>>();

        public static IPickAndPackDocumentService GetPickAndPackDocumentService(WMSConnection conn, int pickListAbsEntry, Translator translator) =>
            new PickListDocumentService(pickListAbsEntry, translator ?? Translator.Manager);

        /// Sets where the services of this request take their connection from (the controller, when it starts a request).
        public static void SetConnection(Func<WMSConnection> connection) => current.Value = connection;

        internal static WMSConnection Connection => current.Value?.Invoke() ?? throw new InvalidOperationException("No connection for pick and pack");

        public static PackService Get() => new PackService(Connection);
    }
}
