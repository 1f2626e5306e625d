using System;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Managers
{
    /// The header of a storage unit opened as the work area: per transaction a user SQL (custom configuration key
    /// "NewSUHeaderSQL_" + transaction) reads the unit's header and user fields as parameters (@Code, @SSCC, @U_...);
    /// each column of its first row is set on the item's header (e.g. AreaInfo).
    public static class NewSUHeaderConfigReader
    {
        public static void LoadNewSUHeaderValueToHeader(TransactionWMS transaction, BusinessItem bi, SubBusinessItemContainer su, WMSConnection conn, BusinessProperties userFields)
        {
            var sql = CustomConfigurationManager.GetReader(conn).ReadValue("NewSUHeaderSQL_" + transaction);
            if (string.IsNullOrWhiteSpace(sql))
                return;
            var values = su.Properties.Concat(userFields ?? Enumerable.Empty<BusinessProperty>()).Where(p => sql.IndexOf("@" + p.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First().Value ?? (object)"");
            foreach (var field in conn.ExecuteMultiFieldQuery(sql, values).Header)
                bi.Header[field.Name] = field.Value;
        }
    }
}
