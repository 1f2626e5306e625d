/*
 * Applies a storage-unit action to a business item through an updater chosen per WMS transaction.
 * BusinessObjectUpdaterManager.GetUpdater picks the concrete subclass from the transaction type
 * and hands it the connection. Update then sends each action to one of four abstract handlers,
 * chosen by its action type. GetTotal gives subclasses a shared quantity sum for a sub-line.
 */
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SUAction;
using System;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public abstract partial class BusinessObjectUpdater
    {
        public BusinessObjectUpdater(WMSConnection conn)
        {
            Connection = conn;
        }

        protected WMSConnection Connection { get; }

        /// <summary>
        /// Adds RelQtty to PickQtty, but leaves PickQtty out for TakeoutFromSU, and a missing value
        /// counts as 0. For example, PickQtty 3 and RelQtty 2 give 5, or 2 for TakeoutFromSU. A
        /// null sub-line gives 0.
        /// </summary>
        protected static double GetTotal(CylaLia.Tools.Documents.TransactionWMS transactionType, SubBusinessItemContainer subLine)
        {
            if (subLine == null)
                return 0;

            return (transactionType != CylaLia.Tools.Documents.TransactionWMS.TakeoutFromSU ? subLine.GetValue<double>("PickQtty", 0) : 0) + subLine.GetValue<double>("RelQtty", 0);
        }

        /// <summary>
        /// The conn argument is not read here, because handlers use the Connection passed to the
        /// constructor. An action type other than the four cases reaches default and changes
        /// nothing.
        /// </summary>
        public void Update(WMSConnection conn, BusinessItem bi, StorageUnitAction line, bool updateParent = false)
        {
            switch (line.ActionType)
            {
                case SuActionType.CreateNewSU:
                    CreateNewSU(bi, line, updateParent);
                    break;
                case SuActionType.InsertToNewSU:
                    InsertToNewSU(bi, line, updateParent);
                    break;
                case SuActionType.PickFromExistingSU:
                    PickFromExistingSU(bi, line, updateParent);
                    break;
                case SuActionType.TakeOutFromExistingSU:
                    TakeOutFromExistingSU(bi, line, updateParent);
                    break;
                default:
                    break;
            }
        }

        public abstract void CreateNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false);
        public abstract void InsertToNewSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false);
        public abstract void PickFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false);
        public abstract void TakeOutFromExistingSU(BusinessItem bi, StorageUnitAction line, bool updateParent = false);
    }
    public class BusinessObjectUpdaterManager
    {
        /// <summary>
        /// Several transaction types share one updater class. Any type not listed throws, so a new
        /// transaction needs a case here before its actions can be applied.
        /// </summary>
        public static BusinessObjectUpdater GetUpdater(TransactionWMS transaction, WMSConnection conn)
        {
            switch (transaction)
            {
                case TransactionWMS.PAP:
                case TransactionWMS.PickList:
                case TransactionWMS.tw_Issue:
                case TransactionWMS.ProcessStorageUnit:
                    return new PickAndPackUpdater(conn);
                case TransactionWMS.INT:
                case TransactionWMS.InventoryTransferRequest:
                    return new InventoryTransferUpdater(conn);
                case TransactionWMS.DLN:
                    return new DeliveryUpdater(conn);
                default:
                    throw new Exception($"BOUpdater for Transaction {transaction} not implemented");
            }
        }
    }
}
