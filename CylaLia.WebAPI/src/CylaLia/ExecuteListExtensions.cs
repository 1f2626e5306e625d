using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia
{
    /// The forms of WMSConnection.ExecuteList that callers write with ref instead of out (C# cannot overload on ref against out).
    public static class ExecuteListExtensions
    {
        public static List<SimpleBusinessItem> ExecuteList(this WMSConnection conn, string sql, ref int count) => conn.ExecuteList(sql, out count);

        public static List<SimpleBusinessItem> ExecuteList(this WMSConnection conn, string sql, ref int totalRows, ref int totalPages, int skip, int take) =>
            conn.ExecuteList(sql, out totalRows, out totalPages, skip, take);

        /// The same with the row type named (the rows are SimpleBusinessItems).
        public static List<T> ExecuteList<T>(this WMSConnection conn, string sql, ref int count) where T : SimpleBusinessItem =>
            conn.ExecuteList(sql, out count).ConvertAll(r => (T)r);

        public static List<T> ExecuteList<T>(this WMSConnection conn, string sql, ref int totalRows, ref int totalPages, int skip, int take) where T : SimpleBusinessItem =>
            conn.ExecuteList(sql, out totalRows, out totalPages, skip, take).ConvertAll(r => (T)r);
    }
}
