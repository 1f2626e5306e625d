/*
 * Reads and writes the user-defined columns of an ERP inventory counting header (OINC) and its
 * lines (INC1). Loads select every column of the matching row and keep only those starting with
 * U_, without the prefix. Saves build one UPDATE with a parameter per field, putting U_ back in
 * front of each name. Lines are matched by document, item, warehouse and bin.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.InventoryCounting.UDF
{
    /// The user-defined fields of a stock counting (OINC, whose DocEntry is the counting's code) and of its lines (INC1), named without "U_".
    public static class InventoryCountingUDFManager
    {
        public static SimpleBusinessItem LoadHeaderUDFToBO(WMSConnection conn, string countingID)
        {
            return Udfs(conn.ExecuteMultiFieldQuery("SELECT * FROM \"OINC\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(int.Parse(countingID))));
        }

        public static SimpleBusinessItem LoadLineUDFToBO(WMSConnection conn, string countingID, string itemCode, string warehouseCode, string binAbsEntry)
        {
            return Udfs(conn.ExecuteMultiFieldQuery("SELECT * FROM \"INC1\" WHERE " + LineWhere, LineArgs(countingID, itemCode, warehouseCode, binAbsEntry)));
        }

        public static void SaveHeaderUDF(WMSConnection conn, IEnumerable<BusinessProperty> udfs, string docEntry)
        {
            Save(conn, "OINC", udfs, "\"DocEntry\" = @p0", WMSConnection.Args(int.Parse(docEntry)));
        }

        public static void SaveLineUDF(WMSConnection conn, IEnumerable<BusinessProperty> udfs, string docEntry, string itemCode, string whsCode, string binAbsEntry)
        {
            Save(conn, "INC1", udfs, LineWhere, LineArgs(docEntry, itemCode, whsCode, binAbsEntry));
        }

        // A bin entry of -1 is a warehouse without bins: the line is found by document, item and warehouse.
        private const string LineWhere = "\"DocEntry\" = @p0 AND \"ItemCode\" = @p1 AND \"WhsCode\" = @p2 AND (@p3 = -1 OR \"BinEntry\" = @p3)";

        private static Dictionary<string, object> LineArgs(string docEntry, string itemCode, string whsCode, string binAbsEntry)
        {
            // An empty bin entry becomes -1, and a non-empty one must parse as int, as must the
            // document entry.
            return WMSConnection.Args(int.Parse(docEntry), itemCode, whsCode, string.IsNullOrEmpty(binAbsEntry) ? -1 : int.Parse(binAbsEntry));
        }

        private static SimpleBusinessItem Udfs(SimpleBusinessItem row)
        {
            var udfs = new SimpleBusinessItem();
            foreach (var property in row.Header.Where(p => p.Name.StartsWith("U_")))
                udfs[property.Name.Substring(2)] = property.Value;
            return udfs;
        }

        private static void Save(WMSConnection conn, string table, IEnumerable<BusinessProperty> udfs, string where, Dictionary<string, object> args)
        {
            var sets = new List<string>();
            foreach (var udf in udfs)
            {
                // Values are added to the caller's args dictionary as @v0, @v1 and so on, beside
                // the WHERE's @p parameters. For example, fields Color and Size give U_Color =
                // @v0, U_Size = @v1.
                args["v" + sets.Count] = (object)udf.Value;
                // Double quotes in the name are doubled, so it stays one quoted identifier.
                sets.Add($"\"U_{udf.Name.Replace("\"", "\"\"")}\" = @v{sets.Count}");
            }
            // With no fields, no statement is run.
            if (sets.Count > 0)
                conn.ExecuteNonquery($"UPDATE \"{table}\" SET {string.Join(", ", sets)} WHERE {where}", args);
        }
    }
}
