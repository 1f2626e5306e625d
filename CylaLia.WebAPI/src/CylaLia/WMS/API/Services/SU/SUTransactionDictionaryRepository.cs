/*
 * Holds transactions in memory, shared across threads through a concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WMS.API.Services.SU
{
    /// Open storage-unit transactions in memory, by GUID.
    public class SUTransactionDictionaryRepository : ISUTransactionRepository
    {
        private readonly ConcurrentDictionary<string, ISUTransaction> transactions = new ConcurrentDictionary<string, ISUTransaction>();

        /// <summary>
        /// A transaction with an existing Guid replaces the stored one.
        /// </summary>
        public void Add(ISUTransaction transaction) => transactions[transaction.Guid] = transaction;
        /// <summary>
        /// A null Guid returns null instead of reaching the dictionary, which rejects null keys.
        /// </summary>
        public ISUTransaction Get(string guid) => guid != null && transactions.TryGetValue(guid, out var t) ? t : null;
        public void Remove(string guid) => transactions.TryRemove(guid, out _);
        /// <summary>
        /// Returns a copy, so callers can remove entries while iterating it.
        /// </summary>
        public IEnumerable<ISUTransaction> All() => transactions.Values.ToList();
    }
}
