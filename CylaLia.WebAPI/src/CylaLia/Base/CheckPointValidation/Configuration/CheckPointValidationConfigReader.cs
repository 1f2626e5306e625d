/*
 * Builds one configuration key per transaction, check point and part, and reads or sets through
 * the connection's custom configuration the point's "Use" flag, "Compare" value and "SQL" text.
 * The Set methods hand values to the connection's SetConfig, and Save then calls its SaveConfig.
 */
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;

namespace CylaLia.Base.CheckPointValidation.Configuration
{
    /// The check-point validations of a company in its custom configuration: whether each runs, its SQL and the value its result is compared with.
    public class CheckPointValidationConfigReader
    {
        public static CheckPointValidationConfigReader Manager { get; } = new CheckPointValidationConfigReader();

        /// <summary>
        /// Joins the enum names with underscores after a "CheckPoint_" prefix: transaction Pick,
        /// point BeforeTransactionCommit and part "SQL" give
        /// CheckPoint_Pick_BeforeTransactionCommit_SQL. Every Read and Set method shares this key,
        /// so renaming an enum member changes the key and settings stored under the old name are no
        /// longer found.
        /// </summary>
        public static string Key(TransactionWMS transaction, CheckPointTypeEnum type, string part) => "CheckPoint_" + transaction + "_" + type + "_" + part;

        public bool ReadStatusUseValidation(WMSConnection conn, TransactionWMS transaction, CheckPointTypeEnum type) => conn.Config().ReadBoolValue(Key(transaction, type, "Use"));

        public string ReadValueCompare(WMSConnection conn, TransactionWMS transaction, CheckPointTypeEnum type) => conn.Config().ReadValue(Key(transaction, type, "Compare"));

        public string ReadValueSQL(WMSConnection conn, TransactionWMS transaction, CheckPointTypeEnum type) => conn.Config().ReadValue(Key(transaction, type, "SQL"));

        /// <summary>
        /// Stores the flag as bool.ToString, that is "True" or "False".
        /// </summary>
        public void SetStatusUseValidation(WMSConnection conn, TransactionWMS transaction, CheckPointTypeEnum type, bool use) => conn.SetConfig(Key(transaction, type, "Use"), use.ToString());

        public void SetValueCompare(WMSConnection conn, TransactionWMS transaction, CheckPointTypeEnum type, string value) => conn.SetConfig(Key(transaction, type, "Compare"), value);

        public void SetValueSQL(WMSConnection conn, TransactionWMS transaction, CheckPointTypeEnum type, string sql) => conn.SetConfig(Key(transaction, type, "SQL"), sql);

        public void Save(WMSConnection conn) => conn.SaveConfig();
    }
}
