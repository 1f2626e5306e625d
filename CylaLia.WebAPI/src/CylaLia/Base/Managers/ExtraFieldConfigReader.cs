/*
 * Keeps one SQL text per transaction and manager type in the custom configuration and runs it with
 * values taken from a document line. Reads and saves go through the shared Manager instance, which
 * builds the configuration key from the manager type and the transaction name.
 * LoadExtraFieldsValueToLine builds one parameter set and runs types 1 and 2 in turn.
 * LoadHeaderExtraField runs type 3 and appends each returned column as a name and value line to
 * the item's first child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Managers
{
    /// The extra fields of the document lines: per transaction a user SQL (kept in the custom configuration) whose first value
    /// fills ExtraFieldOne (manager type 1) or ExtraFieldTwo (2); type 3 gives the base document's header fields. The SQL
    /// reads the line's values as parameters (@ItemCode, @WhsCode, ...).
    public class ExtraFieldConfigReader
    {
        /// <summary>
        /// The one shared instance; the static load methods reach the instance SQL methods through
        /// it.
        /// </summary>
        public static ExtraFieldConfigReader Manager { get; } = new ExtraFieldConfigReader();

        /// <summary>
        /// The transactions ListTransaction offers, in this order.
        /// </summary>
        private static readonly TransactionWMS[] lineTransactions =
        {
            TransactionWMS.GoodsReceiptPO, TransactionWMS.GoodsReceipt, TransactionWMS.GoodsIssue, TransactionWMS.InventoryTransfer,
            TransactionWMS.InventoryTransferRequest, TransactionWMS.SUTransfer, TransactionWMS.Delivery, TransactionWMS.DispatchControl,
            TransactionWMS.DispatchSingle, TransactionWMS.ReturnPO, TransactionWMS.Return
        };

        /// <summary>
        /// The smaller set ListTransactionForBaseDoc offers for the base document header SQL.
        /// </summary>
        private static readonly TransactionWMS[] baseDocTransactions =
        {
            TransactionWMS.GoodsReceiptPO, TransactionWMS.InventoryTransfer, TransactionWMS.Delivery, TransactionWMS.ReturnPO, TransactionWMS.Return
        };

        /// The transactions whose lines can have extra fields (key: transaction, value: its name as shown).
        public List<KeyValuePair<string, string>> ListTransaction => lineTransactions.Select(Entry).ToList();

        public List<KeyValuePair<string, string>> ListTransactionForBaseDoc => baseDocTransactions.Select(Entry).ToList();

        /// The parameters the SQL of a transaction's lines may use, with their descriptions.
        public IEnumerable<KeyValuePair<string, string>> PrepareListParametersToUseInSQLQuery(string transactionType) =>
            ParameterNames.Select((name, i) => new KeyValuePair<string, string>("@" + name, ParameterDescriptions[i]));

        /// <summary>
        /// Parallel to ParameterDescriptions: name i is shown with description i, so both arrays
        /// must keep the same length and order or PrepareListParametersToUseInSQLQuery reads past
        /// the end.
        /// </summary>
        private static readonly string[] ParameterNames = { "ItemCode", "CardCode", "WhsCode", "BaseDocEntry", "BaseDocLineNum", "Quantity", "TransactionWMS", "UserNameWMS", "UserNameSAP" };
        private static readonly string[] ParameterDescriptions = { "Item Code", "Business Partner", "Warehouse", "Base Document Doc Entry", "Base Document Line", "Quantity", "Transaction", "WMS User", "ERP User" };

        /// <summary>
        /// A key with no value gives "", so callers only need a blank check. Example: "Delivery"
        /// with type 1 reads key "ExtraFieldSQL1_Delivery".
        /// </summary>
        public string GetSQLQueryForTransaction(WMSConnection conn, string transactionType, int managerType) =>
            CustomConfigurationManager.GetReader(conn).ReadValue(Key(transactionType, managerType)) ?? "";

        /// <summary>
        /// Uses the enum name, the same string ListTransaction offers as its key, so SQL saved
        /// under a listed entry is found here.
        /// </summary>
        public string GetSQLQueryForTransaction(WMSConnection conn, TransactionWMS transaction, int managerType) =>
            GetSQLQueryForTransaction(conn, transaction.ToString(), managerType);

        /// <summary>
        /// ExtraFieldLevel values 1 and 2 select manager types 1 and 2.
        /// </summary>
        public string GetSQLQueryForTransaction(WMSConnection conn, TransactionWMS transaction, ExtraFieldLevel level) =>
            GetSQLQueryForTransaction(conn, transaction.ToString(), (int)level);

        public void SaveSQLQueryForTransaction(WMSConnection conn, string transactionType, int managerType, string sql)
        {
            var writer = CustomConfigurationManager.GetWriter(conn);
            // A null SQL is stored as "", which reads back as no SQL.
            writer.SetValue(Key(transactionType, managerType), sql ?? "");
            writer.Update();
            // Runs after Update, so the connection's reader is removed only once the new value has
            // been written.
            CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
        }

        /// Fills the line's ExtraFieldOne/ExtraFieldTwo from the transaction's SQL, when extra fields are on (the setting, unless the caller says).
        public static void LoadExtraFieldsValueToLine(TransactionWMS transaction, BusinessItem parent, SubBusinessItemContainer line, WMSConnection conn,
            BusinessProperties properties = null, bool? extraFieldsInMainList = null, string item = "", string column = "")
        {
            // A caller's true or false overrides the setting; only null reads it.
            if (!(extraFieldsInMainList ?? CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction")))
                return;
            // Given properties take both the parameter values and the results, and line.Properties
            // is then left unchanged.
            var values = properties ?? line.Properties;
            // Built once and shared by both queries.
            var parameters = Parameters(conn, transaction, parent, values);
            // A blank SQL skips its field and keeps the value already there; a null result becomes
            // "".
            for (int type = 1; type <= 2; type++)
            {
                var sql = Manager.GetSQLQueryForTransaction(conn, transaction, type);
                if (!string.IsNullOrWhiteSpace(sql))
                    values[type == 1 ? "ExtraFieldOne" : "ExtraFieldTwo"] = conn.ExecuteScalar<string>(sql, parameters) ?? "";
            }
        }

        /// Fills the extra fields of every line of the item.
        public static void LoadExtraFieldsValueToBusinessItem(TransactionWMS transaction, BusinessItem bi, WMSConnection conn)
        {
            // Covers the property lines of every child, not only the first.
            foreach (var line in bi.Childs.SelectMany(c => c.Properties))
                LoadExtraFieldsValueToLine(transaction, bi, line, conn);
        }

        /// The base document's header fields (SQL type 3, parameter @DocEntry): one line per column of the first row (ExtraFieldName, ExtraFieldValue).
        public static void LoadHeaderExtraField(TransactionWMS transaction, BusinessItem bi, WMSConnection conn)
        {
            var sql = Manager.GetSQLQueryForTransaction(conn, transaction, 3);
            // The first child is created before the blank check, so Childs[0] exists even when no
            // SQL is set.
            if (bi.Childs.Count == 0) bi.Childs.Add(new SubBusinessItem());
            if (string.IsNullOrWhiteSpace(sql)) return;
            // A missing DocEntry is passed as "".
            var row = conn.ExecuteMultiFieldQuery(sql, new Dictionary<string, object> { ["DocEntry"] = bi.GetValue<string>("DocEntry") ?? "" });
            // Only the first row's columns are used; they are appended after any lines Childs[0]
            // already holds.
            foreach (var field in row.Header)
            {
                var line = new SubBusinessItemContainer();
                line["ExtraFieldName"] = field.Name;
                line["ExtraFieldValue"] = Convert.ToString(field.Value);
                bi.Childs[0].Properties.Add(line);
            }
        }

        private static Dictionary<string, object> Parameters(WMSConnection conn, TransactionWMS transaction, BusinessItem parent, BusinessProperties line)
        {
            // Line first, then the parent header, else "". Example: a line without CardCode under
            // a header with CardCode "C1" gives @CardCode = "C1".
            object Value(string name) => line.GetValueObject(name) ?? parent?.Header.GetValueObject(name) ?? "";
            // Only the first three names fall back to the header; base document fields default to
            // -1 and Quantity to 0 from the line alone, and the transaction goes as its number.
            return new Dictionary<string, object>
            {
                ["ItemCode"] = Value("ItemCode"), ["CardCode"] = Value("CardCode"), ["WhsCode"] = Value("WhsCode"), ["BaseDocEntry"] = line.GetValue("BaseDocEntry", -1),
                ["BaseDocLineNum"] = line.GetValue("BaseDocLineNum", -1), ["Quantity"] = line.GetValue("Quantity", 0d), ["TransactionWMS"] = (int)transaction,
                ["UserNameWMS"] = conn.WMSUserName ?? "", ["UserNameSAP"] = conn.UserName ?? ""
            };
        }

        /// <summary>
        /// Example: type 2 and "GoodsReceipt" give "ExtraFieldSQL2_GoodsReceipt".
        /// </summary>
        private static string Key(string transactionType, int managerType) => "ExtraFieldSQL" + managerType + "_" + transactionType;

        private static KeyValuePair<string, string> Entry(TransactionWMS t) => new KeyValuePair<string, string>(t.ToString(), t.ToString());
    }
}
