using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.UDF;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow
{
    /// The user fields a transaction's batch or serial creation step shows and requires: the UDF manager's lists for that step
    /// (Goods Receipt / PF Pick Receipt / SAP Receipt from Production, Batch or Serial Creation); values are kept by field name without "U_".
    public class CustomFieldWorkflowReader
    {
        private readonly List<string> shown, required;

        public CustomFieldWorkflowReader(WMSConnection conn, TransactionWMS transaction, CustomFieldItemTypeEnum itemType = CustomFieldItemTypeEnum.Batch)
        {
            bool serial = itemType == CustomFieldItemTypeEnum.SN || itemType.ToString().Contains("Serial");
            UDFConfigReader.ConfigTransactionType step;
            switch (transaction)
            {
                case TransactionWMS.ProductionReceipt: case TransactionWMS.PickReceipt:
                    step = serial ? UDFConfigReader.ConfigTransactionType.PickReceiptSerial : UDFConfigReader.ConfigTransactionType.PickReceiptBatch; break;
                case TransactionWMS.SAPProductionReceipt:
                    step = serial ? UDFConfigReader.ConfigTransactionType.SAPProductionReceipt_Serial : UDFConfigReader.ConfigTransactionType.SAPProductionReceipt_Batch; break;
                default:
                    step = serial ? UDFConfigReader.ConfigTransactionType.GoodsReceiptSubLineSerialNumber : UDFConfigReader.ConfigTransactionType.GoodsReceiptSubLineBatch; break;
            }
            var config = conn.Config();
            shown = Fields(config.ReadValue(UDFConfigReader.Manager.GetConfigKey(step.ToString())));
            required = Fields(config.ReadValue(UDFConfigReader.Manager.GetConfigTransactionTypeRequired(step)));
        }

        public IEnumerable<string> GetDisplayField() => shown;

        /// Throws for the first required field the step's values leave empty.
        public void CheckRequiredFields(object from)
        {
            var userFields = UserFields(from);
            var missing = required.FirstOrDefault(f => string.IsNullOrEmpty(Convert.ToString((object)userFields?.GetProperty(f)?.Value)));
            if (missing != null) throw new Exception("The field " + missing + " is required.");
        }

        /// The step's field values onto the line.
        public void UpdateSubLine(WMSConnection conn, SubBusinessItemContainer line, object from) => Copy(UserFields(from), line.UserFields);

        /// The line's field values into the step (editing a line).
        public void LoadSubLine(SubBusinessItemContainer subLine, object item) => Copy(subLine.UserFields, UserFields(item));

        /// Empties the step's fields for the next entry.
        public void Clean(object item)
        {
            var userFields = UserFields(item);
            foreach (var f in shown) userFields?.SetValue(f, null);
        }

        private void Copy(BusinessProperties from, BusinessProperties to)
        {
            if (from == null || to == null) return;
            foreach (var f in shown.Where(from.ContainsKey)) to.SetValue(f, (object)from[f]);
        }

        private static BusinessProperties UserFields(object item) => (item as BusinessItemBase)?.UserFields ?? (item as SubBusinessItemContainer)?.UserFields;

        private static List<string> Fields(string list) =>
            list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.StartsWith("U_") ? f.Substring(2) : f).ToList();
    }
}
