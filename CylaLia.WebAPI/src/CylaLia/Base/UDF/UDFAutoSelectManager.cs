using System;
using System.Linq;
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.Base.UDF
{
    /// Fills empty user fields of a transaction from the SQL set per field (UDFConfigReader.GetConfigUDFTypeSQL), with the item's and line's values as parameters.
    public class UDFAutoSelectManager
    {
        public enum ConfigShowType { None, Nothing, All, ShowInMainAndInitialTab }

        public static UDFAutoSelectManager Manager { get; } = new UDFAutoSelectManager();

        /// The user fields of the line (or else of the item) shown for the transaction get the first value of their SQL where they are empty.
        public void Execute(HttpRequestMessage request, WMSConnection conn, object item, UDFConfigReader.ConfigTransactionType type, object line = null, object extra = null,
            ConfigShowType showType = ConfigShowType.None)
        {
            var userFields = (line as SubBusinessItemContainer)?.UserFields ?? (line as BusinessItemBase)?.UserFields ?? (item as BusinessItemBase)?.UserFields ?? (item as SubBusinessItemContainer)?.UserFields;
            if (userFields == null) return;
            var config = conn.Config();
            var fields = config.ReadValue(new UDFConfigReader().GetConfigKey(type.ToString())).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var field in fields.Where(f => string.IsNullOrEmpty(Convert.ToString((object)userFields.GetProperty(f)?.Value))))
            {
                var sql = config.ReadValue(UDFConfigReader.Manager.GetConfigUDFTypeSQL(type, field));
                if (sql.Trim().Length > 0)
                    userFields.SetValue(field, conn.ExecuteScalar<object>(SQLTools.Manager.GetSQLQuery(conn, sql, line, item, extra)));
            }
        }
    }
}
