/*
 * Builds the names of the custom-configuration keys under which the UDF manager keeps each
 * transaction's field lists: shown fields, required fields, fields shown on the main screen, and
 * the SQL per field. It also maps object codes to definition tables and to transaction names, and
 * lists the configurable transactions and the screens' working parameters. Callers read a key's
 * value through conn.Config().ReadValue and split it on ';', so the key text built here must match
 * the text written into the configuration. ShowUDFButton ties two settings together: the global
 * switch and whether the transaction's shown-field list has any content.
 */
using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.Tools.Extensions;

namespace CylaLia.Base.UDF
{
    /// Which user-defined fields each transaction shows (the UDF manager's lists in the custom configuration) and where their definitions are.
    public class UDFConfigReader
    {
        /// <summary>
        /// Members are turned into key text with ToString() or nameof, so a member's exact spelling
        /// (case included) is part of its configuration key. For example, GoodsIssueLine reads
        /// "UDFManager_GoodsIssueLine", and renaming a member leaves its stored settings
        /// unreachable.
        /// </summary>
        public enum ConfigTransactionType
        {
            Batch,
            BatchSerial,
            Batches,
            ConfigCommon,
            DispatchControl,
            DispatchIssue,
            DocumentLine,
            GoodsIssue,
            GoodsIssueLine,
            GoodsReceipt,
            GoodsReceiptLine,
            GoodsReceiptPO,
            GoodsReceiptQuery,
            GoodsReceiptSubLineBatch,
            GoodsReceiptSubLineSerialNumber,
            InventoryTransfer,
            InventoryTransferRequest,
            InventoryTransferRequestLine,
            Issue,
            IssueGoodsDocument,
            Lot,
            OPDN,
            PF_Content,
            PF_PickReceipt,
            PO,
            PRDR_DR12,
            PRDR_DR20,
            PRDR_DR28,
            PRDR_DR36,
            PickList,
            PickOrder,
            PickOrders,
            PickReceipt,
            PickReceiptBatch,
            PickReceiptLine,
            PickReceiptSerial,
            ProductionIssue,
            ProductionReceipt,
            ReceiptPO,
            ReceiptTransactionSubline,
            Return,
            ReturnPO,
            SAPProductionReceipt,
            SAPProductionReceipt_Batch,
            SAPProductionReceipt_Line,
            SAPProductionReceipt_Serial,
            SAP_PRODUCTION_ISSUE_LINE,
            SUInfo,
            SU_Creation,
            SU_Delivery,
            SU_New,
            SU_PickAndPack,
            SU_ProductionOrder,
            SU_Wizard,
            Serial,
            SerialCatchWeight,
            SerialNumber,
            Serials,
            SuInfo,
            SubLine,
            WMSProductionReceiptSNSubLine,
            WMSProductionReceiptSubLine,
            attStockTransferRequest,
            pWMS_GoodsReceipt,
            pWMS_GoodsReceiptPO_DepReservation,
            pWMS_GoodsReceiptPO_StockTransfer,
            pWMS_GoodsReturn,
            pWMS_GoodsReturn_DepReservation,
            sdcttInventoryTransferRequestMor,
            stockTransferRequest,
            ttBatchSerialInfoWMS,
            ttDelivery,
            ttGoodsIssue,
            ttGoodsReceipt,
            ttGoodsReceiptEx,
            ttInventoryTransferRequestFromMOR,
            ttPFPickReceipt,
            ttPFPikcOrder,
            ttPickList,
            ttReserveInvoice,
            ttReturn,
            ttReturnPO,
            ttSapProdductionReceipt,
            ttSapProductionIssue,
            ttStock,
            ttStockCounting,
            ttStockCountingDocRow,
            ttgBinPicking
        }

        /// <summary>
        /// The class keeps no instance state, so this one shared instance can serve every caller,
        /// and so can a freshly constructed one, as ShowUDFButton does.
        /// </summary>
        public static UDFConfigReader Manager { get; } = new UDFConfigReader();

        /// Names of values the screens send with the user fields for their own work; they are no user fields.
        public static List<string> ListWorkingParameters { get; } = new List<string> { "Code", "Name", "TransactionWMS", "ObjectType", "WMSLineNum", "Type", "Guid", "DeviceId", "ShowUDF", "ConfigTransactionType",
            "ParentWorkflowID", "Table", "Id", "ItemCode", "WhsCode", "PrinterName", "ObjectCode" };

        /// The transactions the UDF manager configures: Key = the ConfigTransactionType name, Value = its description.
        public List<KeyValuePair<string, string>> ListTransaction => new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsIssueLine), "Goods Issue Line"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsIssue), "Goods Issue Document"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsReceiptLine), "Goods Receipt Line"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsReceipt), "Goods Receipt Document"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsReceiptSubLineBatch), "Goods Receipt Batch Creation"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsReceiptSubLineSerialNumber), "Goods Receipt Serial Creation"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.PickReceiptBatch), "PF Pick Receipt Batch Creation"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.PickReceiptSerial), "PF Pick Receipt Serial Creation"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.SAPProductionReceipt_Serial), "SAP Receipt from Production Serial Creation"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.InventoryTransferRequestLine), "Inventory Transfer MOR Request Line"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.InventoryTransferRequest), "Inventory Transfer MOR Request Document"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.GoodsReceiptPO), "Goods Receipt PO SU Header"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.SU_PickAndPack), "SU Pick And Pack SU Header"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.SU_Delivery), "Delivery SU Header"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.SU_Creation), "SU Creation SU Header"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.SU_New), "New SU Header"),
            new KeyValuePair<string, string>(nameof(ConfigTransactionType.SU_Wizard), "SU Wizard SU Header")
        };

        /// The file (under UDFDataNoShow) listing the UDF aliases never shown for the transaction.
        public string GetFileUDFNoShow(string transactionTypeName) => transactionTypeName + ".txt";

        /// The table whose field definitions (CUFD) apply to the object.
        public string GetTableName(string objectCode)
        {
            // Any code not listed here, including null, falls to the storage-unit table. An
            // unknown object therefore reads its field definitions from @CT_WMS_OSTU instead of
            // failing.
            switch (objectCode)
            {
                case "GoodsIssue": return "OIGE";
                case "GoodsReceipt": return "OIGN";
                case "PFReceiptBatch": return "OBTN";
                // Serial creation in the PF receipt path and the SAP production receipt path both
                // resolve to OSRN. Their field definitions therefore come from the same table.
                case "PFReceiptSerial": return "OSRN";
                case "SAPProductionReceipt": return "OSRN";
                case "MOR": return "OWTQ";
                default: return "@CT_WMS_OSTU";
            }
        }

        /// The custom-configuration key holding the ';'-joined fields shown for the transaction.
        public string GetConfigKey(string transactionKey) => "UDFManager_" + transactionKey;

        /// The custom-configuration key of the ';'-joined fields the transaction requires.
        public string GetConfigTransactionTypeRequired(string transactionKey) => "UDFManagerRequired_" + transactionKey;

        /// <summary>
        /// The overload gives the same key as the string version for the member's name, for example
        /// PickReceiptSerial gives "UDFManagerRequired_PickReceiptSerial".
        /// </summary>
        public string GetConfigTransactionTypeRequired(ConfigTransactionType type) => GetConfigTransactionTypeRequired(type.ToString());

        /// The custom-configuration key of the ';'-joined fields the transaction shows on its main screen.
        public string GetUDFTransactionConfigTypeShowInMain(string transactionKey) => "UDFManagerShowInMain_" + transactionKey;

        /// <summary>
        /// Same pattern as the required-field overload: SU_New gives "UDFManagerShowInMain_SU_New".
        /// </summary>
        public string GetUDFTransactionConfigTypeShowInMain(ConfigTransactionType type) => GetUDFTransactionConfigTypeShowInMain(type.ToString());

        /// The custom-configuration key of the SQL that gives a field of the transaction its value.
        public string GetConfigUDFTypeSQL(object transactionType, string field) => "UDFManagerSQL_" + transactionType + "_" + field;

        /// The transaction whose field lists apply to a row of the table (the WMS's own tables by their name, documents by object code).
        public string GetUDFTransactionConfigType(string table, string objectCode)
        {
            // The object code is tested before the table, so a listed code wins whatever table is
            // passed. For example, table "OWTR" with code "67" gives "InventoryTransfer", and
            // table "@CT_WMS_OSTU" with code "15" gives "ttDelivery".
            switch (objectCode)
            {
                case "59": return nameof(ConfigTransactionType.GoodsReceipt);
                case "60": return nameof(ConfigTransactionType.GoodsIssue);
                case "20": return nameof(ConfigTransactionType.GoodsReceiptPO);
                case "15": return nameof(ConfigTransactionType.ttDelivery);
                case "67": return nameof(ConfigTransactionType.InventoryTransfer);
                case "1250000001": return nameof(ConfigTransactionType.InventoryTransferRequest);
                // For unlisted codes (null included), the storage-unit table maps to "SUInfo", the
                // upper-case-I member. Any other table name is returned unchanged and used as the
                // transaction key itself.
                default: return table == "@CT_WMS_OSTU" ? nameof(ConfigTransactionType.SUInfo) : table;
            }
        }

        /// True when the UDF manager is on and shows fields for the transaction.
        public static bool ShowUDFButton(WMSConnection conn, ConfigTransactionType type)
        {
            // Both settings come from the same configuration object, read once for this call.
            var config = conn.Config();
            // The && short-circuits, so the field list is read only when the manager is enabled.
            // Any non-empty list counts, even ";" alone. For example, with UDFEnableUDFManager on
            // and "UDFManager_GoodsIssue" = "U_Color;U_Size", GoodsIssue shows the button, while
            // an empty list for GoodsIssueLine hides it.
            return config.ReadBoolValue("UDFEnableUDFManager") && config.ReadValue(new UDFConfigReader().GetConfigKey(type.ToString())).Length > 0;
        }
    }
}
