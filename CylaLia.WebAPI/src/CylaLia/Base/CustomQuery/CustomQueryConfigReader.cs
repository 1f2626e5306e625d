using System;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;

namespace CylaLia.Base.CustomQuery
{
    /// The custom queries of a company in its custom configuration: whether each is used, its SQL and its filter parameters.
    public class CustomQueryConfigReader
    {
        public static CustomQueryConfigReader Manager { get; } = new CustomQueryConfigReader();

        public static string Key(TransactionWMS transaction, QueryTypeEnum type, string part) => "CustomQuery_" + transaction + "_" + type + "_" + part;

        /// True when the custom query replaces the default one.
        public bool ReadStatusUseDefaultQueryType(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type) => conn.Config().ReadBoolValue(Key(transaction, type, "Use"));

        public string ReadValueSQL(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type) => conn.Config().ReadValue(Key(transaction, type, "SQL"));

        /// The stored filter parameters, null when none were saved.
        public string[] ReadFilterParameters(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type)
        {
            var config = conn.Config();
            var key = Key(transaction, type, "Filter");
            return config.ReadValue(key).Length == 0 ? null : config.ReadValue(key).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void SetStatusUseDefaultQueryType(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type, bool use) => conn.SetConfig(Key(transaction, type, "Use"), use.ToString());

        public void SetValueSQL(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type, string sql) => conn.SetConfig(Key(transaction, type, "SQL"), sql);

        public void SetFilterParameters(WMSConnection conn, TransactionWMS transaction, QueryTypeEnum type, string parameters) => conn.SetConfig(Key(transaction, type, "Filter"), parameters);

        public void Save(WMSConnection conn) => conn.SaveConfig();
    }
}
