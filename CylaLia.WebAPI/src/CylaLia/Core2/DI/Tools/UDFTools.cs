/*
 * Reads a table's user-defined fields from CUFD and their valid values from UFD1 on the token's
 * connection, then attaches each value to its field by alias.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core2.DI.Setup.UDO.Model;

namespace CylaLia.Core2.DI.Tools
{
    public static class UDFTools
    {
        /// The user-defined fields of a table (e.g. "OBTN", "@CT_WMS_OSTU") on the connection registered under the token.
        public static List<ICustomField> GetUDFFromSystemTable(string token, string tableName)
        {
            var conn = ConnectionManager.Manager.GetConnection(token);
            var args = WMSConnection.Args(tableName);
            // Fields come in FieldID order, each TypeID turned into a field type by ToFieldType.
            var fields = conn.ExecuteList(@"SELECT ""FieldID"", ""AliasID"", ""Descr"", ""TypeID"" FROM ""CUFD"" WHERE ""TableID"" = @p0 ORDER BY ""FieldID""", args, out _)
                .Select(r => new CustomField { AliasID = r.GetValue<string>("AliasID"), Description = r.GetValue<string>("Descr"), FieldType = ToFieldType(r.GetValue<string>("TypeID")) }).ToList();
            // Joining CUFD supplies the alias each value belongs to; IndexID order keeps each
            // field's values in their stored order.
            var values = conn.ExecuteList(@"SELECT T1.""AliasID"", T0.""FldValue"", T0.""Descr"" FROM ""UFD1"" T0 INNER JOIN ""CUFD"" T1 ON T1.""TableID"" = T0.""TableID"" AND T1.""FieldID"" = T0.""FieldID"" WHERE T0.""TableID"" = @p0 ORDER BY T0.""IndexID""", args, out _);
            foreach (var v in values)
                fields.First(f => f.AliasID == v.GetValue<string>("AliasID")).ValidValuesMD.Add(new KeyValuePair<string, string>(v.GetValue<string>("FldValue"), v.GetValue<string>("Descr")));
            return fields.Cast<ICustomField>().ToList();
        }

        /// <summary>
        /// Maps the listed codes, e.g. "B" to db_Float; any other code, null included, becomes
        /// db_Alpha.
        /// </summary>
        private static BoFieldTypes ToFieldType(string typeId)
        {
            switch (typeId)
            {
                case "M": return BoFieldTypes.db_Memo;
                case "N": return BoFieldTypes.db_Numeric;
                case "D": return BoFieldTypes.db_Date;
                case "B": return BoFieldTypes.db_Float;
                default: return BoFieldTypes.db_Alpha;
            }
        }
    }
}
