/*
 * Keeps a fixed table of the transactions at which a check-point validation can be configured,
 * each with its display name and the check points it offers, and names the placeholders that
 * validation SQL may use. GetListSupportedTransactions and GetCheckPointListType both read this
 * table. A transaction absent from it therefore gets no points, and adding an entry here makes it
 * appear in both lists.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.ExtraFieldSQL;

namespace CylaLia.Base.CheckPointValidation.Configuration
{
    /// The transactions and their points at which a check-point validation can run.
    public class CheckPointValidationSupported
    {
        /// <summary>
        /// Shared instance; the class holds no state beyond the static table.
        /// </summary>
        public static CheckPointValidationSupported Manager { get; } = new CheckPointValidationSupported();

        /// <summary>
        /// Maps each transaction to a pair of display name and offered points. Every transaction
        /// here offers one point except StockCounting, which offers OnItemCodeEnter and
        /// StockCountingSUValidation. The dictionary initializer throws on a duplicate transaction
        /// key when the type is first used, so each transaction may appear only once.
        /// </summary>
        private static readonly Dictionary<TransactionWMS, KeyValuePair<string, CheckPointTypeEnum[]>> Supported = new Dictionary<TransactionWMS, KeyValuePair<string, CheckPointTypeEnum[]>>
        {
            { TransactionWMS.BaseSU, new KeyValuePair<string, CheckPointTypeEnum[]>("Base SU", new[] { CheckPointTypeEnum.StorageUnit }) },
            { TransactionWMS.CompleteGoodsReceipt, new KeyValuePair<string, CheckPointTypeEnum[]>("Complete Goods Receipt", new[] { CheckPointTypeEnum.BeforeDocumentCompletion }) },
            { TransactionWMS.GenericSUCheckpointValidation, new KeyValuePair<string, CheckPointTypeEnum[]>("Generic SUCheckpoint Validation", new[] { CheckPointTypeEnum.FormSave }) },
            { TransactionWMS.GoodsIssue, new KeyValuePair<string, CheckPointTypeEnum[]>("Goods Issue", new[] { CheckPointTypeEnum.OnLine }) },
            { TransactionWMS.GoodsReceipt, new KeyValuePair<string, CheckPointTypeEnum[]>("Goods Receipt", new[] { CheckPointTypeEnum.Creation_Before_Internal_Validation }) },
            { TransactionWMS.GoodsReceiptPO, new KeyValuePair<string, CheckPointTypeEnum[]>("Goods Receipt PO", new[] { CheckPointTypeEnum.GoodsReceiptPO }) },
            { TransactionWMS.Issue, new KeyValuePair<string, CheckPointTypeEnum[]>("Issue", new[] { CheckPointTypeEnum.After_execution_form_new_document }) },
            { TransactionWMS.OSTU, new KeyValuePair<string, CheckPointTypeEnum[]>("OSTU", new[] { CheckPointTypeEnum.Edit }) },
            { TransactionWMS.Packaging, new KeyValuePair<string, CheckPointTypeEnum[]>("Packaging", new[] { CheckPointTypeEnum.BoxScan }) },
            { TransactionWMS.Pick, new KeyValuePair<string, CheckPointTypeEnum[]>("Pick", new[] { CheckPointTypeEnum.BeforeTransactionCommit }) },
            { TransactionWMS.PickOrders, new KeyValuePair<string, CheckPointTypeEnum[]>("PF Pick Orders", new[] { CheckPointTypeEnum.Add }) },
            { TransactionWMS.ProductionGoodsReceipt, new KeyValuePair<string, CheckPointTypeEnum[]>("PF Production Goods Receipt", new[] { CheckPointTypeEnum.OnSubBusinessItemModification }) },
            { TransactionWMS.ProductionReceipt, new KeyValuePair<string, CheckPointTypeEnum[]>("PF Production Receipt", new[] { CheckPointTypeEnum.Document }) },
            { TransactionWMS.Return, new KeyValuePair<string, CheckPointTypeEnum[]>("Return", new[] { CheckPointTypeEnum.BeforeSave }) },
            { TransactionWMS.ReturnGoodsPurchase, new KeyValuePair<string, CheckPointTypeEnum[]>("Return Goods Purchase", new[] { CheckPointTypeEnum.Posting }) },
            { TransactionWMS.SUClosing, new KeyValuePair<string, CheckPointTypeEnum[]>("SUClosing", new[] { CheckPointTypeEnum.OnApplies }) },
            { TransactionWMS.SUStockCounting, new KeyValuePair<string, CheckPointTypeEnum[]>("SUStock Counting", new[] { CheckPointTypeEnum.OnScanning }) },
            { TransactionWMS.SUTransfer, new KeyValuePair<string, CheckPointTypeEnum[]>("SUTransfer", new[] { CheckPointTypeEnum.QnaLine }) },
            { TransactionWMS.StockCounting, new KeyValuePair<string, CheckPointTypeEnum[]>("Stock Counting", new[] { CheckPointTypeEnum.OnItemCodeEnter, CheckPointTypeEnum.StockCountingSUValidation }) },
            { TransactionWMS.Warehousing, new KeyValuePair<string, CheckPointTypeEnum[]>("Warehousing", new[] { CheckPointTypeEnum.AfterPickSUDetails }) }
        };

        /// <summary>
        /// Pairs each transaction with its display name, e.g. TransactionWMS.PickOrders with "PF
        /// Pick Orders". The list follows the dictionary's enumeration order, which the Dictionary
        /// type does not promise to match insertion order.
        /// </summary>
        public List<KeyValuePair<TransactionWMS, string>> GetListSupportedTransactions() =>
            Supported.Select(s => new KeyValuePair<TransactionWMS, string>(s.Key, s.Value.Key)).ToList();

        /// <summary>
        /// Labels each point with its enum name, so StockCounting gives two entries,
        /// (OnItemCodeEnter, "OnItemCodeEnter") and (StockCountingSUValidation,
        /// "StockCountingSUValidation"); an unlisted transaction gets an empty list rather than
        /// null.
        /// </summary>
        public List<KeyValuePair<CheckPointTypeEnum, string>> GetCheckPointListType(TransactionWMS transaction) =>
            Supported.TryGetValue(transaction, out var s) ? s.Value.Select(c => new KeyValuePair<CheckPointTypeEnum, string>(c, c.ToString())).ToList() : new List<KeyValuePair<CheckPointTypeEnum, string>>();

        /// The placeholders the validation SQL can use.
        public IEnumerable<KeyValuePair<string, string>> GetAvailableParameters(TransactionWMS transaction, CheckPointTypeEnum type) =>
            new[] { Parameters.ItemCode, Parameters.WhsCode, Parameters.CardCode, Parameters.Quantity, Parameters.BaseDocEntry, Parameters.BaseDocLineNum, Parameters.UserNameSAP, Parameters.UserNameWMS, Parameters.DeviceId, Parameters.TransactionWMS };
    }
}
