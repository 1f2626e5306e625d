/*
 * Reads each document type's field list from a pending change when one exists, else from the
 * custom configuration. SetFields only records a change in this instance; Save writes all pending
 * changes, clears them and removes the connection's reader.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;

namespace CylaLia.Base.Managers
{
    /// The additional ERP line fields shown per document type (custom configuration "SAPLineFields-{doc}", ';'-joined;
    /// on when "ManagerEnableAdditionalSapLineFields" is set). Changes are kept until Save.
    public class SAPLineFieldsManager
    {
        /// <summary>
        /// Pending ';'-joined field lists by document type, seen only through this instance until
        /// Save.
        /// </summary>
        private readonly Dictionary<string, string> changes = new Dictionary<string, string>();

        public bool Enabled(WMSConnection conn) => CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerEnableAdditionalSapLineFields");

        /// The document types (table of the lines' document) and their names.
        public List<KeyValuePair<string, string>> SupportedDocuments => new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("OPDN", "Goods Receipt PO"), new KeyValuePair<string, string>("ODLN", "Delivery"),
            new KeyValuePair<string, string>("OIGN", "Goods Receipt"), new KeyValuePair<string, string>("OIGE", "Goods Issue"),
            new KeyValuePair<string, string>("OWTR", "Inventory Transfer"), new KeyValuePair<string, string>("ORDN", "Return"),
            new KeyValuePair<string, string>("ORPD", "Goods Return")
        };

        public IEnumerable<string> GetFields(WMSConnection conn, string docType)
        {
            // A pending change wins even when it is "", which then yields no fields.
            if (!changes.TryGetValue(docType, out var fields)) fields = CustomConfigurationManager.GetReader(conn).ReadValue(Key(docType));
            // Empty segments are dropped and names are not trimmed: "A;;B;" gives A and B, and
            // null gives an empty list.
            return (fields ?? "").Split(';').Where(f => f.Length > 0).ToList();
        }

        /// <summary>
        /// A null list is kept as "", clearing that type's fields on Save.
        /// </summary>
        public void SetFields(WMSConnection conn, string docType, string fields) => changes[docType] = fields ?? "";

        public void Save(WMSConnection conn)
        {
            var writer = CustomConfigurationManager.GetWriter(conn);
            foreach (var change in changes) writer.SetValue(Key(change.Key), change.Value);
            writer.Update();
            // Cleared after Update, so later GetFields calls read the saved configuration again.
            changes.Clear();
            CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
        }

        /// <summary>
        /// Example: "OPDN" gives "SAPLineFields-OPDN".
        /// </summary>
        private static string Key(string docType) => "SAPLineFields-" + docType;
    }
}
