using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;

namespace CylaLia.Base.WorkflowStepSettings
{
    /// Per-transaction options of the workflow steps, kept in the custom configuration (value = the number of the option's enum member).
    public class WorkflowStepSettings
    {
        public static WorkflowStepSettings Manager { get; } = new WorkflowStepSettings();

        public List<KeyValuePair<TransactionWMS, string>> GetListSupportedTransaction() => new List<KeyValuePair<TransactionWMS, string>>
        {
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsIssue, "Goods Issue"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.InventoryTransfer, "Inventory Transfer"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.Delivery, "Delivery"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickList, "Pick List"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.SAPProductionIssue, "SAP Production Issue"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.ProductionIssue, "PF Production Issue"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickOrder, "PF Pick Order")
        };

        /// The settings of a transaction's workflow: name and the enum of its options.
        public List<KeyValuePair<string, Type>> GetListSettings(TransactionWMS transaction) => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("ItemDetailsBatchWorkflow", typeof(ItemDetailsBatchWorkflowEnum)),
            new KeyValuePair<string, Type>("ShowBatchStatus", typeof(SwitchEnum)),
            new KeyValuePair<string, Type>("StepsNewHUWorkflowWithBin", typeof(StepsNewHUWorkflowWithBinEnum))
        };

        public string GetKey(TransactionWMS transaction, string settingName) => "WorkflowStep_" + transaction + "_" + settingName;

        /// The stored option (number or name), default(T) when none is set.
        public T GetValue<T>(WMSConnection conn, TransactionWMS transaction, string settingName) where T : struct =>
            conn.Config().ReadEnumValue<T>(GetKey(transaction, settingName));

        public ItemDetailsBatchWorkflowEnum GetItemDetailsBatchWorkflowEnum(WMSConnection conn, TransactionWMS transaction) =>
            GetValue<ItemDetailsBatchWorkflowEnum>(conn, transaction, "ItemDetailsBatchWorkflow");

        public bool GetValueShowBatchStatus(WMSConnection conn, TransactionWMS transaction) => GetValue<SwitchEnum>(conn, transaction, "ShowBatchStatus") == SwitchEnum.On;

        /// The workflow of the batch step after the item details, as the transaction's ItemDetailsBatchWorkflow setting chooses.
        public string GetFileWorkflowItemDetailsBatch(WMSConnection conn, TransactionWMS transaction) =>
            Path.Combine(FileTools.GetWorkflowFolder(10, 10), "ItemDetailsBatch\\" + GetItemDetailsBatchWorkflowEnum(conn, transaction) + ".xml");

        /// The workflow of a new storage unit in a bin, as the transaction's StepsNewHUWorkflowWithBin setting orders its steps.
        public string GetFileWorkflowStepsNewHUWithBin(WMSConnection conn, TransactionWMS transaction, out StepsNewHUWorkflowWithBinEnum step)
        {
            step = GetValue<StepsNewHUWorkflowWithBinEnum>(conn, transaction, "StepsNewHUWorkflowWithBin");
            return Path.Combine(FileTools.GetWorkflowFolder(10, 10), "NewHUWithBin\\" + step + ".xml");
        }

        /// Sets BlockManualQty on the step's values: with CommonBlockManualChangeQuantity on, what the SQL CommonBlockManualChangeQuantitySQL
        /// gives for them (and the document's values) as true/false.
        public void SetOptionBlockManualQty(WMSConnection conn, object target, object value, HttpRequestMessage request)
        {
            var config = conn.Config();
            var sql = config.ReadValue("CommonBlockManualChangeQuantitySQL");
            bool block = config.ReadBoolValue("CommonBlockManualChangeQuantity") && sql.Trim().Length > 0
                && new[] { "true", "y", "1" }.Contains((conn.ExecuteScalar<string>(SQLTools.Manager.GetSQLQuery(conn, sql, target, value)) ?? "").Trim().ToLowerInvariant());
            ((dynamic)target)["BlockManualQty"] = block;
        }
    }
}
