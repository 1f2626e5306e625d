/*
 * Keeps a fixed table of the transactions whose queries a company may replace with its own SQL,
 * each with a display name and the query types it offers, and builds the editor's lists from it.
 * GetViewModel gathers a query's bind field from CustomQueryManager and its stored SQL and filter
 * parameters from CustomQueryConfigReader. Because ReadFilterParameters gives null when nothing is
 * stored, the defaults of FilterParameters are used then.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.ExtraFieldSQL;

namespace CylaLia.Base.CustomQuery.Configuration
{
    /// The transactions whose queries a custom query can replace, and the editor's model of each query.
    public class CustomQuerySupported
    {
        /// <summary>
        /// Shared instance; state lives only in the static table.
        /// </summary>
        public static CustomQuerySupported Manager { get; } = new CustomQuerySupported();

        /// <summary>
        /// Maps each transaction to its display name and query types; several offer more than one,
        /// e.g. Return offers AddRecord, ReturnItemSNFromPO and ValidSerialNumber. Of the listed
        /// types, only the three BatchSerialInfo ones have an entry in CustomQueryManager's
        /// BindFields (AbsEntry); every other listed type binds to "Code". A duplicate key makes
        /// the initializer throw when the type is first used.
        /// </summary>
        private static readonly Dictionary<TransactionWMS, KeyValuePair<string, QueryTypeEnum[]>> Supported = new Dictionary<TransactionWMS, KeyValuePair<string, QueryTypeEnum[]>>
        {
            { TransactionWMS.BatchSerialInfo, new KeyValuePair<string, QueryTypeEnum[]>("Batch Serial Info", new[] { QueryTypeEnum.BatchAndSerialList, QueryTypeEnum.BatchSerialInfoInventoryLocationsBN, QueryTypeEnum.BatchSerialInfoInventoryLocationsSN }) },
            { TransactionWMS.Inventory, new KeyValuePair<string, QueryTypeEnum[]>("Inventory", new[] { QueryTypeEnum.HeaderItem }) },
            { TransactionWMS.InventoryRequest, new KeyValuePair<string, QueryTypeEnum[]>("Inventory Request", new[] { QueryTypeEnum.DocNum }) },
            { TransactionWMS.InventoryTransfers, new KeyValuePair<string, QueryTypeEnum[]>("Inventory Transfers", new[] { QueryTypeEnum.LocationEntry }) },
            { TransactionWMS.OutboundInventoryTransfer, new KeyValuePair<string, QueryTypeEnum[]>("Outbound Inventory Transfer", new[] { QueryTypeEnum.VerificationWhenScanItem }) },
            { TransactionWMS.Picking, new KeyValuePair<string, QueryTypeEnum[]>("PF Picking", new[] { QueryTypeEnum.PFPickReceiptScannerSelectMOR, QueryTypeEnum.PFPickReceiptScannerSelectPickReceipt }) },
            { TransactionWMS.ProductionReceipt, new KeyValuePair<string, QueryTypeEnum[]>("PF Production Receipt", new[] { QueryTypeEnum.BinCodeWhenReceipt }) },
            { TransactionWMS.QuickSUTransfer, new KeyValuePair<string, QueryTypeEnum[]>("Quick SUTransfer", new[] { QueryTypeEnum.Bins, QueryTypeEnum.Warehouses }) },
            { TransactionWMS.Return, new KeyValuePair<string, QueryTypeEnum[]>("Return", new[] { QueryTypeEnum.AddRecord, QueryTypeEnum.ReturnItemSNFromPO, QueryTypeEnum.ValidSerialNumber }) },
            { TransactionWMS.ReturnFromProductionWMS, new KeyValuePair<string, QueryTypeEnum[]>("PF Return From Production", new[] { QueryTypeEnum.ReturnSUAddSO }) },
            { TransactionWMS.ReturnPO, new KeyValuePair<string, QueryTypeEnum[]>("Return PO", new[] { QueryTypeEnum.ReturnPOSUScanValidation }) },
            { TransactionWMS.SerializationDocument, new KeyValuePair<string, QueryTypeEnum[]>("Serialization Document", new[] { QueryTypeEnum.ValidItemCode }) },
            { TransactionWMS.WindowsServiceInventoryCountingIn, new KeyValuePair<string, QueryTypeEnum[]>("Windows Service Inventory Counting In", new[] { QueryTypeEnum.CS_BatchValidation, QueryTypeEnum.CS_SerialValidation }) }
        };

        /// <summary>
        /// Pairs each transaction with its display name, e.g. QuickSUTransfer with "Quick
        /// SUTransfer", in the dictionary's enumeration order.
        /// </summary>
        public List<KeyValuePair<TransactionWMS, string>> GetListSupportedTransactions(WMSConnection conn) =>
            Supported.Select(s => new KeyValuePair<TransactionWMS, string>(s.Key, s.Value.Key)).ToList();

        /// <summary>
        /// Labels each query type with its enum name, e.g. QuickSUTransfer gives (Bins, "Bins") and
        /// (Warehouses, "Warehouses"). The same names form the CustomQuery_ configuration keys and
        /// the view model's ResourceName. An unlisted transaction gets an empty list.
        /// </summary>
        public List<KeyValuePair<QueryTypeEnum, string>> GetQueryListType(TransactionWMS transaction) =>
            Supported.TryGetValue(transaction, out var s) ? s.Value.Select(q => new KeyValuePair<QueryTypeEnum, string>(q, q.ToString())).ToList() : new List<KeyValuePair<QueryTypeEnum, string>>();

        /// The stored SQL and filter parameters (the defaults where none are stored) with the fields and parameters the query can use.
        public CustomQueryModel GetViewModel(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type) => new CustomQueryModel
        {
            TransactionWMS = transaction,
            QueryTypeEnum = type,
            BindField = CustomQueryManager.Manager.GetBindFieldName(conn, transaction, type),
            RequiredFields = new[] { new KeyValuePair<string, string>(CustomQueryManager.Manager.GetBindFieldName(conn, transaction, type), "The value taken by the transaction") },
            AvailableParameters = new[] { Parameters.ItemCode, Parameters.WhsCode, Parameters.CardCode, Parameters.BaseDocEntry, Parameters.BaseDocLineNum, Parameters.UserNameSAP, Parameters.TransactionWMS },
            CountAvailableFields = 6,
            ResourceName = type.ToString(),
            SQLValue = CustomQueryConfigReader.Manager.ReadValueSQL(conn, transaction, type),
            FilterParameters = CustomQueryConfigReader.Manager.ReadFilterParameters(conn, transaction, type) ?? FilterParameters.Manager.GetFilterParameters(transaction, type)
        };
    }
}
