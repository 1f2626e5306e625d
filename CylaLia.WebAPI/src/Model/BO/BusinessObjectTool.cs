using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model.BO
{
    /// Fills a business object definition's default values before an item is made from it.
    public static class BusinessObjectTool
    {
        /// Each header property named in values takes that value as its default (names without a property are left out).
        public static void FillPropertiesFromDefaultValues(BusinessObject bo, Dictionary<string, object> values)
        {
            foreach (var value in values ?? new Dictionary<string, object>())
            {
                var prop = bo.Header.FirstOrDefault(p => p.Name == value.Key);
                if (prop != null) prop.DefaultValue = value.Value;
            }
        }

        /// A header property whose default is a query (SELECT ...) gets the query's first value, its @Name placeholders filled from the other defaults.
        public static void FillSqlProperties(BusinessObject bo, WMSConnection conn)
        {
            var values = new BusinessItem.SubBusinessItemContainer();
            foreach (var p in bo.Header) values[p.Name] = p.DefaultValue;
            foreach (var p in bo.Header.Where(p => p.DefaultValue is string s && s.TrimStart().StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)))
                p.DefaultValue = conn.ExecuteScalar<object>(CylaLia.Tools.SQL.SQLTools.Manager.GetSQLQuery(conn, (string)p.DefaultValue, values));
        }
    }
}
