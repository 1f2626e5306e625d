/*
 * Contract for keeping open storage-unit transactions: handlers per document kind are registered
 * first, transactions get a Guid, Complete applies one through its handler, and idle ones are
 * freed.
 */
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;

namespace CylaLia.WMS.API.Services.SU
{
    public interface ISUTransactionService
    {
        void RegisterHandler(TransactionWMS transactionType, SUTransactionHandler handler);
        string RegisterTransaction(ISUTransaction transaction);
        ISUTransaction GetTransaction(string guid);
        HttpResponseMessage Complete(string guid, WMSConnection conn, Translator translator, ICustomConfigReaderDB customConfigReader);
        void FreeUnusedTransactions(int idleMinutes);
    }
}
