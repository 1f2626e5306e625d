/*
 * Contract for recording storage-unit actions, reading a transaction's actions back (all of them
 * or summed per group, optionally for one root unit) and cancelling them.
 */
using System.Collections.Generic;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.SUAction
{
    /// Records and reads the storage-unit actions of transactions.
    public interface IStorageUnitActionTypeService
    {
        StorageUnitAction Add(StorageUnitAction action, WMSConnection conn);
        IEnumerable<StorageUnitAction> GetByTransactionAll(string rootSU, int transactionNum, WMSConnection conn);
        /// <summary>
        /// Without rootSU, this covers the actions of every unit in the transaction.
        /// </summary>
        IEnumerable<StorageUnitAction> GetByTransactionGroupped(int transactionNum, WMSConnection conn);
        IEnumerable<StorageUnitAction> GetByTransactionGroupped(string rootSU, int transactionNum, WMSConnection conn);
        void Cancel(StorageUnitAction action, WMSConnection conn);
        void CancelMany(IEnumerable<StorageUnitAction> actions, WMSConnection conn);
    }
}
