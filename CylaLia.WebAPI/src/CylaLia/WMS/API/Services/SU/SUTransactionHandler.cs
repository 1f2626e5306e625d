using System.Net.Http;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Translations;

namespace CylaLia.WMS.API.Services.SU
{
    /// Applies a completed storage-unit transaction to its document.
    public delegate HttpResponseMessage SUTransactionHandler(ISUTransaction transaction, WMSConnection conn, Translator translator, ICustomConfigReaderDB customConfigReader);
}
