/*
 * Storage for open storage-unit transactions by Guid, used by SUTransactionService to add, find,
 * remove and scan them.
 */
using System.Collections.Generic;

namespace CylaLia.WMS.API.Services.SU
{
    public interface ISUTransactionRepository
    {
        void Add(ISUTransaction transaction);
        ISUTransaction Get(string guid);
        void Remove(string guid);
        IEnumerable<ISUTransaction> All();
    }
}
