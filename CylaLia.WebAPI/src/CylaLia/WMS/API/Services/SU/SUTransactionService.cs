/*
 * Holds open storage-unit transactions in a repository and completes them with handlers registered
 * per TransactionWMS. RegisterTransaction assigns a Guid when missing, and both registration and
 * GetTransaction refresh LastUsed. FreeUnusedTransactions drops those idle too long. Complete
 * looks the transaction up, runs its kind's handler or the AdHoc one, and removes the transaction
 * only after the handler returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;

namespace CylaLia.WMS.API.Services.SU
{
    /// Keeps open storage-unit transactions and completes each with the handler of its document kind (AdHoc for kinds without their own).
    public class SUTransactionService : ISUTransactionService
    {
        private readonly ISUTransactionRepository repository;
        /// <summary>
        /// A later registration for the same kind replaces the earlier handler.
        /// </summary>
        private readonly Dictionary<TransactionWMS, SUTransactionHandler> handlers = new Dictionary<TransactionWMS, SUTransactionHandler>();

        public SUTransactionService(ISUTransactionRepository repository) { this.repository = repository; }

        public void RegisterHandler(TransactionWMS transactionType, SUTransactionHandler handler) => handlers[transactionType] = handler;

        public string RegisterTransaction(ISUTransaction transaction)
        {
            if (string.IsNullOrEmpty(transaction.Guid)) transaction.Guid = Guid.NewGuid().ToString();
            transaction.LastUsed = DateTime.Now;
            repository.Add(transaction);
            return transaction.Guid;
        }

        public ISUTransaction GetTransaction(string guid)
        {
            var t = repository.Get(guid);
            if (t != null) t.LastUsed = DateTime.Now;
            return t;
        }

        public HttpResponseMessage Complete(string guid, WMSConnection conn, Translator translator, ICustomConfigReaderDB customConfigReader)
        {
            var t = repository.Get(guid);
            if (t == null) return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(translator.Translate("Storage unit transaction not found")) };
            // A kind without its own handler falls back to AdHoc; with neither registered,
            // completion throws.
            if (!handlers.TryGetValue(t.TransactionType, out var handler) && !handlers.TryGetValue(TransactionWMS.AdHoc, out handler))
                throw new InvalidOperationException("No handler for storage unit transactions of " + t.TransactionType);
            // If the handler throws, the transaction stays registered and can be completed again.
            var response = handler(t, conn, translator, customConfigReader);
            repository.Remove(guid);
            return response;
        }

        public void FreeUnusedTransactions(int idleMinutes)
        {
            // With idleMinutes 30, a transaction last used 31 minutes ago is removed; Complete
            // does not refresh LastUsed.
            foreach (var t in repository.All().Where(t => (DateTime.Now - t.LastUsed).TotalMinutes > idleMinutes)) repository.Remove(t.Guid);
        }
    }
}
