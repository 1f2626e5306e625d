// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: reads and writes business objects as rows of the ERP tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Npgsql;

namespace SAPbobsCOM
{
    internal static class Store
    {
        /// <summary>Header table of each document object type; lines are in the same name without the O and with 1 (ODLN, DLN1).</summary>
        internal static readonly Dictionary<int, string> DocTables = new Dictionary<int, string>
        {
            [13] = "OINV", [14] = "ORIN", [15] = "ODLN", [16] = "ORDN", [17] = "ORDR", [18] = "OPCH", [19] = "ORPC", [20] = "OPDN",
            [21] = "ORPD", [22] = "OPOR", [23] = "OQUT", [59] = "OIGN", [60] = "OIGE", [67] = "OWTR", [112] = "ODRF", [1179] = "ODRF",
            [1250000001] = "OWTQ", [234000031] = "ORRR", [234000032] = "OPRR"
        };

        /// <summary>Direction in which a document moves stock: +1 receipt, -1 issue (a stock transfer moves both ways).</summary>
        private static readonly Dictionary<int, int> StockSign = new Dictionary<int, int>
        {
            [13] = -1, [14] = 1, [15] = -1, [16] = 1, [18] = 1, [19] = -1, [20] = 1, [21] = -1, [59] = 1, [60] = -1
        };

        private static readonly Dictionary<string, Dictionary<string, string>> columns = new Dictionary<string, Dictionary<string, string>>();

        internal static List<Dictionary<string, object>> Read(Company c, string sql, params (string, object)[] args) => Read(c.Db, c.Tx, sql, args);

        internal static List<Dictionary<string, object>> Read(NpgsqlConnection db, NpgsqlTransaction tx, string sql, params (string Name, object Value)[] args)
        {
            var result = new List<Dictionary<string, object>>();
            using (var cmd = new NpgsqlCommand(sql, db, tx))
            {
                foreach (var a in args)
                    cmd.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < r.FieldCount; i++)
                            row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i) is decimal d ? (double)d : r.GetValue(i);
                        result.Add(row);
                    }
            }
            return result;
        }

        private static object Scalar(Company c, string sql, params (string, object)[] args) => Read(c, sql, args).FirstOrDefault()?.Values.FirstOrDefault();

        private static int Exec(Company c, string sql, params (string, object)[] args)
        {
            using (var cmd = c.Command(sql, args))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>Columns (name, data type) of a table of the company database; empty if there is no such table.</summary>
        private static Dictionary<string, string> Columns(Company c, string table, bool reload = false)
        {
            string key = c.Db.Database + "|" + table;
            lock (columns)
                if (!reload && columns.TryGetValue(key, out var known))
                    return known;
            var cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Read(c, "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @t", ("t", table)))
                cols[(string)r["column_name"]] = (string)r["data_type"];
            lock (columns)
                columns[key] = cols;
            return cols;
        }

        private static object ToColumn(object v, string type)
        {
            if (v == null || v is DBNull || v is DateTime d && d == DateTime.MinValue)
                return DBNull.Value;
            if (v is string s && s.Length == 0 && type != "character varying" && type != "text" && type != "character")
                return DBNull.Value;
            switch (type)
            {
                case "smallint": return Convert.ToInt16(v, CultureInfo.InvariantCulture);
                case "integer": return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case "bigint": return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case "numeric": return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case "double precision": case "real": return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case "date": case "timestamp without time zone": case "timestamp with time zone": return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                case "boolean": return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                default: return v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        private static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        private static void Insert(Company c, string table, Dictionary<string, object> values)
        {
            var cols = Columns(c, table);
            // A user field added to the table after its columns were read (a new UDF) is found by reading them again.
            if (values.Keys.Any(k => k.StartsWith("U_") && !cols.ContainsKey(k)))
                cols = Columns(c, table, true);
            var used = values.Where(kv => cols.ContainsKey(kv.Key)).ToList();
            var args = used.Select((kv, i) => ("p" + i, ToColumn(kv.Value, cols[kv.Key]))).ToArray();
            Exec(c, $"INSERT INTO {Q(table)} ({string.Join(", ", used.Select(kv => Q(cols.Keys.First(k => k.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))))}) VALUES ({string.Join(", ", args.Select(a => "@" + a.Item1))})", args);
        }

        private static string Where(Company c, string table, Dictionary<string, object> keys, List<(string, object)> args)
        {
            var cols = Columns(c, table);
            return string.Join(" AND ", keys.Where(k => cols.ContainsKey(k.Key)).Select(k =>
            {
                args.Add(("w" + args.Count, ToColumn(k.Value, cols[k.Key])));
                return Q(k.Key) + " = @w" + (args.Count - 1);
            }));
        }

        private static List<Dictionary<string, object>> Select(Company c, string table, Dictionary<string, object> keys, string order)
        {
            var args = new List<(string, object)>();
            var cols = Columns(c, table);
            string sql = $"SELECT * FROM {Q(table)} WHERE {Where(c, table, keys, args)}" + (order != null && cols.ContainsKey(order) ? " ORDER BY " + Q(order) : "");
            return Read(c, sql, args.ToArray());
        }

        private static void Delete(Company c, string table, Dictionary<string, object> keys)
        {
            var args = new List<(string, object)>();
            Exec(c, $"DELETE FROM {Q(table)} WHERE {Where(c, table, keys, args)}", args.ToArray());
        }

        private static Dictionary<string, object> Keys(params (string, object)[] keys)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in keys)
                d[k.Item1] = k.Item2;
            return d;
        }

        /// <summary>Table and key column of a business object.</summary>
        private static (string Table, string Key) Meta(BusinessObject bo)
        {
            switch (bo)
            {
                case Items _: return ("OITM", "ItemCode");
                case BusinessPartners _: return ("OCRD", "CardCode");
                case PickLists _: return ("OPKL", "AbsEntry");
                case ProductionOrders _: return ("OWOR", "DocEntry");
                case Attachments2 _: return ("OATC", "AbsEntry");
                case InventoryCounting _: return ("OINC", "DocEntry");
                case SerialNumberDetail _: return ("OSRN", "AbsEntry");
                case BatchNumberDetail _: return ("OBTN", "AbsEntry");
                case GeneralData g: return (g.Table, g.KeyColumn);
                default: return (DocTables[(int)bo.ObjectType], "DocEntry");
            }
        }

        /// <summary>Table of a collection of child rows: header children (level 1) and line children (level 2).</summary>
        private static string KidTable(string header, string kid, int level)
        {
            string p = header.Substring(1);
            if (kid.StartsWith("@"))
                return kid;
            switch (kid)
            {
                case "Lines": case "InventoryCountingLines": return p + "1";
                case "Expenses": return level == 1 ? p + "3" : p + "2";
                case "SpecialLines": return p + "10";
                case "Packages": return p + "7";
                case "Items": return p + "8";
                case "AddressExtension": return p + "12";
                case "BatchNumbers": return "IBT1";
                case "SerialNumbers": return "SRI1";
                case "BinAllocations": return "OBTL";
                case "InventoryCountingSerialNumbers": return "INC2";
                case "InventoryCountingBatchNumbers": return "INC3";
            }
            return null;
        }

        /// <summary>The user fields (U_ columns) of the table a row is kept in; null when the row is of no object's table.</summary>
        internal static List<string> UserColumns(RowData row) => RowColumns(row)?.Keys.Where(k => k.StartsWith("U_", StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>The columns (name, data type) of the table a row is kept in; null when the row is of no object's table.</summary>
        internal static Dictionary<string, string> RowColumns(RowData row)
        {
            var names = new List<string>();
            for (; row.Parent != null; row = row.Parent)
                names.Add(row.KidName);
            if (!(row is BusinessObject bo))
                return null;
            string table = names.Count == 0 ? Meta(bo).Table : KidTable(Meta(bo).Table, names[0], names.Count);
            return table == null ? null : Columns(bo.Company, table);
        }

        private static string Ordinal(Company c, string table, int level)
        {
            var cols = Columns(c, table);
            return (level == 1 ? new[] { "LineNum", "PickEntry", "Line", "LineId" } : new[] { "LogInstanc", "LineId" }).FirstOrDefault(cols.ContainsKey);
        }

        private static IEnumerable<string> KidNames(object owner) =>
            owner.GetType().GetProperties().Where(p => typeof(RowData).IsAssignableFrom(p.PropertyType) && p.Name != "UserFields" && p.GetIndexParameters().Length == 0).Select(p => p.Name);

        private static RowData NewKid(object owner, string name) =>
            name.StartsWith("@") ? new GeneralDataCollection() : (RowData)Activator.CreateInstance(owner.GetType().GetProperty(name).PropertyType);

        /// <summary>The collection itself, or for a collection of row objects one such object: what to look for child collections on.</summary>
        private static object RowType(RowData kid) => kid is RowList && !(kid is Lines) ? Activator.CreateInstance(kid.GetType().BaseType.GetGenericArguments()[0]) : kid;

        private static List<Row> RowsOf(object kid) => kid is RowList l ? l.Rows : new List<Row> { ((RowData)kid).R };

        private static object NewNumber(Company c, string table, string column) =>
            Convert.ToInt32(Scalar(c, $"SELECT COALESCE(MAX({Q(column)}), 0) + 1 FROM {Q(table)}"));

        /// <summary>Writes the header row and all child rows of a business object.</summary>
        private static void Write(BusinessObject bo, string table, string key)
        {
            var c = bo.Company;
            Insert(c, table, bo.R.V);
            object keyValue = bo.R.V[key];
            int objType = (int)bo.ObjectType;
            foreach (var kid in bo.R.Kids)
            {
                string kidTable = KidTable(table, kid.Key, 1);
                if (kidTable == null || Columns(c, kidTable).Count == 0)
                    continue;
                string lineColumn = Ordinal(c, kidTable, 1);
                var rows = RowsOf(kid.Value);
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    if (row.IsEmpty)
                        continue;
                    row.V[key] = keyValue;
                    if (lineColumn != null && !row.V.ContainsKey(lineColumn))
                        row.V[lineColumn] = kidTable == "INC1" ? i + 1 : i; // the ERP numbers inventory counting lines from 1
                    Insert(c, kidTable, row.V);
                    foreach (var sub in row.Kids)
                    {
                        string subTable = KidTable(table, sub.Key, 2);
                        if (subTable == null || Columns(c, subTable).Count == 0)
                            continue;
                        string subLineColumn = Ordinal(c, subTable, 2);
                        var subRows = RowsOf(sub.Value);
                        for (int j = 0; j < subRows.Count; j++)
                        {
                            var subRow = subRows[j];
                            if (subRow.IsEmpty)
                                continue;
                            var values = new Dictionary<string, object>(subRow.V, StringComparer.OrdinalIgnoreCase)
                            {
                                ["DocEntry"] = keyValue, ["LineNum"] = lineColumn != null ? row.V[lineColumn] : i, ["BaseType"] = objType
                            };
                            if (subLineColumn != null)
                                values[subLineColumn] = j;
                            foreach (var k in new[] { "ItemCode", "WhsCode" })
                                if (!values.ContainsKey(k) && row.V.ContainsKey(k))
                                    values[k] = row.V[k];
                            Insert(c, subTable, values);
                        }
                    }
                }
            }
        }

        /// <summary>Deletes the child rows of a business object (its header row stays).</summary>
        private static void DeleteKids(BusinessObject bo, string table, string key, object keyValue)
        {
            var c = bo.Company;
            foreach (var name in KidNames(bo).Concat(bo.R.Kids.Keys.Where(k => k.StartsWith("@"))).Distinct())
            {
                string kidTable = KidTable(table, name, 1);
                if (kidTable == null || Columns(c, kidTable).Count == 0)
                    continue;
                foreach (var sub in KidNames(RowType(NewKid(bo, name))))
                {
                    string subTable = KidTable(table, sub, 2);
                    if (subTable != null && Columns(c, subTable).Count > 0)
                        Delete(c, subTable, Keys(("DocEntry", keyValue), ("BaseType", (int)bo.ObjectType)));
                }
                Delete(c, kidTable, Keys((key, keyValue)));
            }
        }

        internal static bool Load(BusinessObject bo, object keyValue)
        {
            var (table, key) = Meta(bo);
            var c = bo.Company;
            var head = Select(c, table, Keys((key, keyValue)), null).FirstOrDefault();
            if (head == null)
                return false;
            bo.R = new Row { V = head };
            foreach (var name in KidNames(bo))
                LoadKid(bo, table, name);
            return true;
        }

        internal static void LoadKid(BusinessObject bo, string table, string name)
        {
            var c = bo.Company;
            var (_, key) = Meta(bo);
            string kidTable = KidTable(table, name, 1);
            if (kidTable == null || Columns(c, kidTable).Count == 0)
                return;
            string lineColumn = Ordinal(c, kidTable, 1);
            var kid = NewKid(bo, name);
            var rows = Select(c, kidTable, Keys((key, bo.R.V[key])), lineColumn).Select(r => new Row { V = r }).ToList();
            var probe = RowType(kid);
            foreach (var row in rows)
            {
                foreach (var sub in KidNames(probe))
                {
                    string subTable = KidTable(table, sub, 2);
                    if (subTable == null || Columns(c, subTable).Count == 0)
                        continue;
                    var subKid = (RowList)Activator.CreateInstance(probe.GetType().GetProperty(sub).PropertyType);
                    subKid.LoadRows(Select(c, subTable, Keys(("DocEntry", bo.R.V[key]), ("LineNum", lineColumn != null ? row.V[lineColumn] : 0), ("BaseType", (int)bo.ObjectType)), Ordinal(c, subTable, 2))
                        .Select(r => new Row { V = r }).ToList());
                    row.Kids[sub] = subKid;
                }
            }
            if (kid is RowList list)
                list.LoadRows(rows);
            else if (rows.Count > 0)
                ((RowData)kid).R = rows[0];
            bo.R.Kids[name] = kid;
        }

        internal static int Add(BusinessObject bo)
        {
            var (table, key) = Meta(bo);
            var c = bo.Company;
            var cols = Columns(c, table);
            if (cols.Count == 0)
                throw new StoreException(-5002, "Table not found: " + table);
            var v = bo.R.V;
            // A new key, and a new DocNum where the table has one, is the column's current maximum
            // plus one. The DI API instead takes DocEntry from the object's numbering counter and
            // DocNum from the document's numbering series. Series is never read here.
            if (cols[key] == "integer" && (!v.TryGetValue(key, out var k) || Convert.ToInt32(k ?? 0) <= 0))
                v[key] = NewNumber(c, table, key);
            if (cols.ContainsKey("DocNum") && (!v.TryGetValue("DocNum", out var n) || Convert.ToInt32(n ?? 0) <= 0))
                v["DocNum"] = NewNumber(c, table, "DocNum");
            bool isDoc = bo is Documents || bo is StockTransfer;
            if (isDoc)
                PrepareDocument(bo);
            // The ERP adds no document without lines.
            if (isDoc && !(bo.R.Kids.TryGetValue("Lines", out var lines) && ((Lines)lines).All.Any(r => !r.IsEmpty)))
                throw new StoreException(-5002, "Document must contain at least one line");
            Write(bo, table, key);
            // Only quantities are posted here. No journal entry, item cost or stock value is
            // written, whereas the DI API also records these for documents that post to accounts.
            if (isDoc && StockMoving(bo))
                MoveStock(bo);
            // A draft leaves its base document's lines open.
            if (isDoc && table != "ODRF")
                CloseBaseLines(bo);
            c.NewKey = Convert.ToString(v[key], CultureInfo.InvariantCulture);
            c.NewType = bo.ObjectType == BoObjectTypes.oStockTransferDraft ? "112" : ((int)bo.ObjectType).ToString(CultureInfo.InvariantCulture);
            return 0;
        }

        internal static int Update(BusinessObject bo)
        {
            var (table, key) = Meta(bo);
            var c = bo.Company;
            if (!bo.R.V.TryGetValue(key, out var keyValue) || Select(c, table, Keys((key, keyValue)), null).Count == 0)
                throw new StoreException(-2028, "No matching records found");
            var stored = bo is Documents || bo is StockTransfer || bo is PickLists
                ? Select(c, table.Substring(1) + "1", Keys((key, keyValue)), null).Select(r => new Row { V = r }).ToList() : null;
            if (bo is Documents || bo is StockTransfer)
            {
                foreach (var line in DocLines(bo))
                    FillQuantity(c, line, stored.FirstOrDefault(r => Str(r, "LineNum") == Str(line, "LineNum")));
            }
            Delete(c, table, Keys((key, keyValue)));
            DeleteKids(bo, table, key, keyValue);
            if (bo is PickLists)
                PreparePickList(bo, stored);
            Write(bo, table, key);
            if (bo is PickLists)
            {
                BookPicked(bo);
                LogPicked(bo);
            }
            return 0;
        }

        internal static int Remove(BusinessObject bo)
        {
            var (table, key) = Meta(bo);
            var keyValue = bo.R.V[key];
            DeleteKids(bo, table, key, keyValue);
            Delete(bo.Company, table, Keys((key, keyValue)));
            return 0;
        }

        /// <summary>Closes a document or pick list with all its lines.</summary>
        internal static int Close(BusinessObject bo)
        {
            var (table, key) = Meta(bo);
            var c = bo.Company;
            var keyValue = bo.R.V[key];
            string status = bo is PickLists ? "Status" : "DocStatus";
            if (Exec(c, $"UPDATE {Q(table)} SET {Q(status)} = 'C' WHERE {Q(key)} = @k", ("k", keyValue)) == 0)
                throw new StoreException(-2028, "No matching records found");
            string lines = table.Substring(1) + "1";
            var lineCols = Columns(c, lines);
            string lineStatus = bo is PickLists ? "PickStatus" : "LineStatus";
            if (lineCols.ContainsKey(lineStatus))
                Exec(c, $"UPDATE {Q(lines)} SET {Q(lineStatus)} = 'C' WHERE {Q(key)} = @k", ("k", keyValue));
            bo.R.V[status] = "C";
            return 0;
        }

        /// <summary>Adds the document a draft stands for and closes the draft.</summary>
        internal static int SaveDraftToDocument(Documents draft)
        {
            var c = draft.Company;
            var type = (BoObjectTypes)Convert.ToInt32(draft.R.V["ObjType"]);
            BusinessObject doc = type == BoObjectTypes.oStockTransfer || type == BoObjectTypes.oInventoryTransferRequest
                ? new StockTransfer { Company = c, ObjectType = type } : (BusinessObject)new Documents { Company = c, ObjectType = type };
            doc.R = Clone(draft.R);
            foreach (var k in new[] { "DocEntry", "DocNum", "DocStatus" })
                doc.R.V.Remove(k);
            Add(doc);
            Exec(c, @"UPDATE ""ODRF"" SET ""DocStatus"" = 'C' WHERE ""DocEntry"" = @k", ("k", Convert.ToInt32(draft.R.V["DocEntry"], CultureInfo.InvariantCulture)));
            return 0;
        }

        private static Row Clone(Row r)
        {
            var copy = new Row { V = new Dictionary<string, object>(r.V, StringComparer.OrdinalIgnoreCase) };
            foreach (var kid in r.Kids)
            {
                var k = (RowData)Activator.CreateInstance(kid.Value.GetType());
                if (k is RowList l)
                    l.LoadRows(((RowList)kid.Value).Rows.Select(Clone).ToList());
                else
                    k.R = Clone(((RowData)kid.Value).R);
                copy.Kids[kid.Key] = k;
            }
            return copy;
        }

        private static IEnumerable<Row> DocLines(BusinessObject bo) =>
            bo.R.Kids.TryGetValue("Lines", out var l) ? ((Lines)l).All.Where(r => r.V.ContainsKey("ItemCode")) : Enumerable.Empty<Row>();

        private static double Num(Row r, string col) => r.V.TryGetValue(col, out var v) && v != null && !(v is string s && s.Length == 0) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;

        private static string Str(Row r, string col) => r.V.TryGetValue(col, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        /// <summary>Fills what the ERP derives when a document is added: status, dates, creator, open and inventory quantities, the lines' object type.</summary>
        private static void PrepareDocument(BusinessObject bo)
        {
            var v = bo.R.V;
            int type = (int)bo.ObjectType;
            if (type != 112)
                v["ObjType"] = type == 1179 ? 67 : type;
            v["DocStatus"] = "O";
            if (!v.ContainsKey("DocDate"))
                v["DocDate"] = DateTime.Today;
            v["CreateDate"] = DateTime.Today;
            v["UserSign"] = bo.Company.UserSignature;
            var c = bo.Company;
            // A line based on a production order (202) without an item is its product: item and (if none is given) warehouse come from the order.
            foreach (var line in bo.R.Kids.TryGetValue("Lines", out var l) ? ((Lines)l).All.Where(r => !r.IsEmpty && (int)Num(r, "BaseType") == 202 && string.IsNullOrEmpty(Str(r, "ItemCode"))) : Enumerable.Empty<Row>())
            {
                var order = Num(line, "BaseLine") >= 0 && bo.ObjectType != BoObjectTypes.oInventoryGenEntry
                    ? BaseLineItem(c, 202, (int)Num(line, "BaseEntry"), (int)Num(line, "BaseLine"))
                    : Read(c, @"SELECT ""ItemCode"", ""Warehouse"" AS ""WhsCode"" FROM ""OWOR"" WHERE ""DocEntry"" = @e", ("e", (int)Num(line, "BaseEntry"))).FirstOrDefault();
                if (order == null)
                    throw new StoreException(-2028, $"Base document not found (202, {(int)Num(line, "BaseEntry")})");
                line.V["ItemCode"] = order["ItemCode"];
                if (string.IsNullOrEmpty(Str(line, "WhsCode")))
                    line.V["WhsCode"] = order["WhsCode"];
            }
            foreach (var line in DocLines(bo))
            {
                double perUnit = FillQuantity(c, line);
                double qty = Num(line, "Quantity");
                if (!line.V.ContainsKey("InvQty"))
                    line.V["InvQty"] = qty * perUnit;
                line.V["OpenQty"] = qty;
                // No tax, VatSum or DocTotal is worked out here, whereas the DI API computes
                // document totals when it adds a document.
                if (!line.V.ContainsKey("LineTotal"))
                    line.V["LineTotal"] = qty * Num(line, "Price");
                line.V["OpenInvQty"] = line.V["InvQty"];
                line.V["LineStatus"] = "O";
                line.V["ObjType"] = v.TryGetValue("ObjType", out var objType) ? objType : null;
                if (!line.V.ContainsKey("WhsCode") && v.ContainsKey("ToWhsCode"))
                    line.V["WhsCode"] = v["ToWhsCode"];
                if (!line.V.ContainsKey("FromWhsCod") && v.ContainsKey("Filler"))
                    line.V["FromWhsCod"] = v["Filler"];
            }
        }

        /// <summary>Fills a line's quantity as the ERP does on add and on update (stored: the line as it was); gives the line's unit in inventory units.</summary>
        private static double FillQuantity(Company c, Row line, Row stored = null)
        {
            string item = Str(line, "ItemCode");
            var itm = Read(c, @"SELECT ""UgpEntry"" FROM ""OITM"" WHERE ""ItemCode"" = @i", ("i", item)).FirstOrDefault();
            if (itm == null)
                throw new StoreException(-10, $"Item {item} not found");
            // The unit's quantity in inventory units: given, else the item's unit group's (UGP1) for the line's unit.
            if (Num(line, "NumPerMsr") <= 0 && Num(line, "UomEntry") > 0)
                line.V["NumPerMsr"] = Scalar(c, @"SELECT ""BaseQty"" / ""AltQty"" FROM ""UGP1"" WHERE ""UgpEntry"" = @g AND ""UomEntry"" = @u",
                    ("g", itm["UgpEntry"]), ("u", (int)Num(line, "UomEntry"))) ?? 1.0;
            double perUnit = Str(line, "UseBaseUn") == "Y" || Num(line, "NumPerMsr") <= 0 ? 1 : Num(line, "NumPerMsr");
            // The ERP fills the quantity from the inventory quantity and the unit when only the latter is given (on update: only the latter changed).
            if (Num(line, "InvQty") != 0 && (Num(line, "Quantity") == 0 || stored != null && Num(line, "InvQty") != Num(stored, "InvQty") && Num(line, "Quantity") == Num(stored, "Quantity")))
                line.V["Quantity"] = Num(line, "InvQty") / perUnit;
            return perUnit;
        }

        /// <summary>Takes what is picked on a pick list's lines off their released quantity (stored: the lines as they were), sets their status and gives the item and warehouse of the order line released to their batches and serials.</summary>
        private static void PreparePickList(BusinessObject bo, List<Row> stored)
        {
            var c = bo.Company;
            foreach (var line in bo.R.Kids.TryGetValue("Lines", out var l) ? ((Lines)l).All : new List<Row>())
            {
                var was = stored.FirstOrDefault(r => Str(r, "PickEntry") == Str(line, "PickEntry"));
                if (was != null && Num(line, "RelQtty") == Num(was, "RelQtty"))
                    line.V["RelQtty"] = Num(was, "RelQtty") - (Num(line, "PickQtty") - Num(was, "PickQtty"));
                if (line.V.ContainsKey("PickQtty"))
                    line.V["PickStatus"] = Num(line, "PickQtty") <= 0 ? "R" : Num(line, "RelQtty") > 0 ? "P" : "Y";
                var order = BaseLineItem(c, (int)Num(line, "BaseObject"), (int)Num(line, "OrderEntry"), (int)Num(line, "OrderLine"));
                if (order != null)
                    foreach (var k in new[] { "ItemCode", "WhsCode" })
                        line.V[k] = order[k];
            }
        }

        /// <summary>The item and warehouse (ItemCode, WhsCode) of a base document's line: a production order's component (202) or a document line; null when there is none.</summary>
        private static Dictionary<string, object> BaseLineItem(Company c, int baseType, int entry, int lineNum) =>
            baseType == 202
                ? Read(c, @"SELECT ""ItemCode"", ""wareHouse"" AS ""WhsCode"" FROM ""WOR1"" WHERE ""DocEntry"" = @e AND ""LineNum"" = @l", ("e", entry), ("l", lineNum)).FirstOrDefault()
                : DocTables.TryGetValue(baseType, out var head)
                    ? Read(c, $@"SELECT ""ItemCode"", ""WhsCode"" FROM {Q(head.Substring(1) + "1")} WHERE ""DocEntry"" = @e AND ""LineNum"" = @l", ("e", entry), ("l", lineNum)).FirstOrDefault()
                    : null;

        /// <summary>Logs the batches and serial numbers picked on a pick list's lines (OITL/ITL1 of its object type 156: their picked quantity, no stock moved), in place of its earlier log.</summary>
        private static void LogPicked(BusinessObject bo)
        {
            var c = bo.Company;
            var abs = bo.R.V["AbsEntry"];
            Exec(c, @"DELETE FROM ""ITL1"" WHERE ""LogEntry"" IN (SELECT ""LogEntry"" FROM ""OITL"" WHERE ""DocEntry"" = @a AND ""DocType"" = 156)", ("a", abs));
            Exec(c, @"DELETE FROM ""OITL"" WHERE ""DocEntry"" = @a AND ""DocType"" = 156", ("a", abs));
            foreach (var line in bo.R.Kids.TryGetValue("Lines", out var l) ? ((Lines)l).All : new List<Row>())
                foreach (var (kid, column, master, managedBy) in new[] { ("BatchNumbers", "BatchNum", "OBTN", 10000044), ("SerialNumbers", "IntrSerial", "OSRN", 10000045) })
                {
                    var rows = line.Kids.TryGetValue(kid, out var x) ? ((Lines)x).All.Where(r => !r.IsEmpty).ToList() : new List<Row>();
                    if (rows.Count == 0)
                        continue;
                    string item = Str(line, "ItemCode");
                    int log = (int)NewNumber(c, "OITL", "LogEntry");
                    Insert(c, "OITL", Keys(("LogEntry", log), ("ItemCode", item), ("DocEntry", abs), ("DocLine", line.V["PickEntry"]), ("DocType", 156), ("DocNum", abs),
                        ("LocCode", Str(line, "WhsCode")), ("StockEff", 0), ("DocQty", rows.Sum(r => Num(r, "Quantity"))), ("ManagedBy", managedBy)));
                    foreach (var r in rows)
                    {
                        var found = Read(c, $@"SELECT ""AbsEntry"", ""SysNumber"" FROM {Q(master)} WHERE ""ItemCode"" = @i AND ""DistNumber"" = @d", ("i", item), ("d", Str(r, column) ?? "")).FirstOrDefault();
                        Insert(c, "ITL1", Keys(("LogEntry", log), ("ItemCode", item), ("MdAbsEntry", found?["AbsEntry"]), ("SysNumber", found?["SysNumber"]), ("Quantity", 0), ("PickedQty", Num(r, "Quantity"))));
                    }
                }
        }

        /// <summary>Books the picked quantities of a pick list's bin allocations on its released allocations (PKL2).</summary>
        private static void BookPicked(BusinessObject bo)
        {
            foreach (var line in bo.R.Kids.TryGetValue("Lines", out var l) ? ((Lines)l).All : new List<Row>())
            {
                if (!line.Kids.TryGetValue("BinAllocations", out var a))
                    continue;
                var distNumbers = new[] { ("BatchNumbers", "BatchNum"), ("SerialNumbers", "IntrSerial") }
                    .SelectMany(k => line.Kids.TryGetValue(k.Item1, out var x) ? ((Lines)x).All.Where(r => !r.IsEmpty).Select(r => Str(r, k.Item2)) : Enumerable.Empty<string>()).ToList();
                foreach (var alloc in ((Lines)a).All.Where(r => !r.IsEmpty))
                {
                    int i = alloc.V.ContainsKey("SnBLine") ? (int)Num(alloc, "SnBLine") : -1;
                    Exec(bo.Company, @"UPDATE ""PKL2"" SET ""PickQtty"" = @q WHERE ""AbsEntry"" = @a AND ""PickEntry"" = @p AND ""BinAbs"" = @b AND (CAST(@d AS varchar) IS NULL
                        OR ""SnBEntry"" IN (SELECT ""AbsEntry"" FROM ""OBTN"" WHERE ""DistNumber"" = CAST(@d AS varchar) UNION SELECT ""AbsEntry"" FROM ""OSRN"" WHERE ""DistNumber"" = CAST(@d AS varchar)))",
                        ("q", (decimal)Num(alloc, "Quantity")), ("a", bo.R.V["AbsEntry"]), ("p", line.V["PickEntry"]), ("b", (int)Num(alloc, "BinAbs")), ("d", i >= 0 && i < distNumbers.Count ? distNumbers[i] : null));
                }
            }
        }

        /// <summary>
        /// Only the types in StockSign and stock transfers move stock here. An order posts no
        /// committed or ordered quantity to OITW (IsCommited, OnOrder), which the DI API does for
        /// sales and purchase orders. An invoice moves stock here even when it is copied from a
        /// delivery or goods receipt PO, which in the DI API moves none.
        /// </summary>
        private static bool StockMoving(BusinessObject bo) => bo.ObjectType == BoObjectTypes.oStockTransfer || StockSign.ContainsKey((int)bo.ObjectType);

        /// <summary>Reduces the open quantity of the base lines a document was copied from, closing lines and documents that are done.</summary>
        private static void CloseBaseLines(BusinessObject bo)
        {
            var c = bo.Company;
            foreach (var line in DocLines(bo))
            {
                int baseType = (int)Num(line, "BaseType");
                // A receipt from production adds its quantity to the order's completed quantity, an issue for production to its component line's issued quantity.
                if (baseType == 202 && bo.ObjectType == BoObjectTypes.oInventoryGenEntry)
                    Exec(c, @"UPDATE ""OWOR"" SET ""CmpltQty"" = COALESCE(""CmpltQty"", 0) + @q WHERE ""DocEntry"" = @e", ("q", (decimal)Num(line, "InvQty")), ("e", (int)Num(line, "BaseEntry")));
                if (baseType == 202 && bo.ObjectType == BoObjectTypes.oInventoryGenExit)
                    Exec(c, @"UPDATE ""WOR1"" SET ""IssuedQty"" = COALESCE(""IssuedQty"", 0) + @q WHERE ""DocEntry"" = @e AND ""LineNum"" = @l",
                        ("q", (decimal)Num(line, "InvQty")), ("e", (int)Num(line, "BaseEntry")), ("l", (int)Num(line, "BaseLine")));
                if (baseType <= 0 || !DocTables.TryGetValue(baseType, out var head) || Num(line, "BaseEntry") <= 0)
                    continue;
                string lines = head.Substring(1) + "1";
                var args = new (string, object)[] { ("e", (int)Num(line, "BaseEntry")), ("l", (int)Num(line, "BaseLine")), ("q", (decimal)Num(line, "Quantity")), ("i", (decimal)Num(line, "InvQty")) };
                if (Exec(c, $@"UPDATE {Q(lines)} SET ""OpenQty"" = ""OpenQty"" - @q, ""OpenInvQty"" = ""OpenInvQty"" - @i,
                        ""LineStatus"" = CASE WHEN ""OpenQty"" - @q <= 0 THEN 'C' ELSE 'O' END WHERE ""DocEntry"" = @e AND ""LineNum"" = @l", args) == 0)
                    throw new StoreException(-2028, $"Base document line not found ({baseType}, {args[0].Item2}, {args[1].Item2})");
                Exec(c, $@"UPDATE {Q(head)} SET ""DocStatus"" = 'C' WHERE ""DocEntry"" = @e AND NOT EXISTS (SELECT 1 FROM {Q(lines)} WHERE ""DocEntry"" = @e AND ""LineStatus"" = 'O')", args);
            }
        }

        /// <summary>Posts the stock a document moves: warehouse (OITW), batch (OBTN/OBTQ), serial (OSRN/OSRQ) and bin (OIBQ/OBBQ/OSBQ) quantities.</summary>
        private static void MoveStock(BusinessObject bo)
        {
            var c = bo.Company;
            bool transfer = bo.ObjectType == BoObjectTypes.oStockTransfer;
            int sign = transfer ? 0 : StockSign[(int)bo.ObjectType];
            // Warehouse stock may fall below zero only where the company allows it (OADM.BlockNegInv N).
            bool blockNegative = Convert.ToString(Scalar(c, @"SELECT ""BlockNegInv"" FROM ""OADM""")) != "N";
            foreach (var line in DocLines(bo))
            {
                string item = Str(line, "ItemCode");
                var itm = Read(c, @"SELECT ""ManBtchNum"", ""ManSerNum"", ""InvntItem"" FROM ""OITM"" WHERE ""ItemCode"" = @i", ("i", item)).First();
                if (Convert.ToString(itm["InvntItem"]) == "N")
                    continue;
                double qty = Num(line, "InvQty");
                var sides = transfer
                    ? new[] { (Whs: Str(line, "FromWhsCod"), Sign: -1, Action: (int)BinActionTypeEnum.batFromWarehouse), (Whs: Str(line, "WhsCode"), Sign: 1, Action: (int)BinActionTypeEnum.batToWarehouse) }
                    : new[] { (Whs: Str(line, "WhsCode"), Sign: sign, Action: 0) };
                var batches = line.Kids.TryGetValue("BatchNumbers", out var b) ? ((Lines)b).All.Where(r => !r.IsEmpty).ToList() : new List<Row>();
                var serials = line.Kids.TryGetValue("SerialNumbers", out var s) ? ((Lines)s).All.Where(r => !r.IsEmpty).ToList() : new List<Row>();
                var bins = line.Kids.TryGetValue("BinAllocations", out var a) ? ((Lines)a).All.Where(r => !r.IsEmpty).ToList() : new List<Row>();
                bool batchItem = Convert.ToString(itm["ManBtchNum"]) == "Y", serialItem = Convert.ToString(itm["ManSerNum"]) == "Y";
                if (batchItem && Math.Abs(batches.Sum(r => Num(r, "Quantity")) - qty) > 1e-6)
                    throw new StoreException(-10, $"Line {Str(line, "LineNum")}: the batch quantities ({batches.Sum(r => Num(r, "Quantity"))}) must equal the line quantity ({qty}) of item {item}");
                if (serialItem && serials.Count != (int)Math.Round(qty))
                    throw new StoreException(-10, $"Line {Str(line, "LineNum")}: {serials.Count} serial numbers given for quantity {qty} of item {item}");
                var batchAbs = batches.Select(r => SnB(c, "OBTN", "OBTQ", item, Str(r, "BatchNum"), r, sides, Num(r, "Quantity"))).ToList();
                var serialAbs = serials.Select(r => SnB(c, "OSRN", "OSRQ", item, Str(r, "IntrSerial") ?? "", r, sides, 1)).ToList();
                if (batchItem || serialItem)
                    foreach (var side in sides)
                    {
                        int log = (int)NewNumber(c, "OITL", "LogEntry");
                        Insert(c, "OITL", Keys(("LogEntry", log), ("ItemCode", item), ("DocEntry", bo.R.V["DocEntry"]), ("DocLine", line.V["LineNum"]),
                            ("DocType", bo.R.V["ObjType"]), ("DocNum", bo.R.V["DocNum"]), ("BaseEntry", Str(line, "BaseEntry")), ("BaseLine", Str(line, "BaseLine")),
                            ("BaseType", Str(line, "BaseType")), ("LocCode", side.Whs), ("StockEff", 1), ("DocQty", side.Sign * qty), ("ManagedBy", batchItem ? 10000044 : 10000045)));
                        var list = batchItem ? batchAbs : serialAbs;
                        for (int i = 0; i < list.Count; i++)
                            Insert(c, "ITL1", Keys(("LogEntry", log), ("ItemCode", item), ("MdAbsEntry", list[i]),
                                ("SysNumber", Scalar(c, $@"SELECT ""SysNumber"" FROM {Q(batchItem ? "OBTN" : "OSRN")} WHERE ""AbsEntry"" = @a", ("a", list[i]))),
                                ("Quantity", side.Sign * (batchItem ? Num(batches[i], "Quantity") : 1))));
                    }
                foreach (var side in sides)
                {
                    if (string.IsNullOrEmpty(side.Whs))
                        throw new StoreException(-10, $"Line {Str(line, "LineNum")}: no warehouse");
                    Upsert(c, "OITW", Keys(("ItemCode", item), ("WhsCode", side.Whs)), "OnHand", side.Sign * qty, blockNegative);
                    var whs = Read(c, @"SELECT ""BinActivat"", ""DftBinAbs"" FROM ""OWHS"" WHERE ""WhsCode"" = @w", ("w", side.Whs)).FirstOrDefault();
                    if (whs == null)
                        throw new StoreException(-10, $"Warehouse {side.Whs} not found");
                    if (Convert.ToString(whs["BinActivat"]) != "Y")
                        continue;
                    var mine = bins.Where(r => !transfer || (int)Num(r, "ActionType") == side.Action).ToList();
                    if (mine.Count == 0 && side.Sign > 0 && whs["DftBinAbs"] != null && Convert.ToInt32(whs["DftBinAbs"]) > 0 && !batchItem && !serialItem)
                        mine.Add(new Row { V = { ["BinAbs"] = whs["DftBinAbs"], ["Quantity"] = qty } });
                    if (Math.Abs(mine.Sum(r => Num(r, "Quantity")) - qty) > 1e-6)
                        throw new StoreException(-10, $"Line {Str(line, "LineNum")}: bin allocations ({mine.Sum(r => Num(r, "Quantity"))}) must equal the quantity ({qty}) in warehouse {side.Whs}");
                    foreach (var alloc in mine)
                    {
                        int bin = (int)Num(alloc, "BinAbs");
                        double signedQty = side.Sign * Num(alloc, "Quantity");
                        if (Scalar(c, @"SELECT 1 FROM ""OBIN"" WHERE ""AbsEntry"" = @b AND ""WhsCode"" = @w", ("b", bin), ("w", side.Whs)) == null)
                            throw new StoreException(-10, $"Bin {bin} does not belong to warehouse {side.Whs}");
                        Upsert(c, "OIBQ", Keys(("ItemCode", item), ("BinAbs", bin), ("WhsCode", side.Whs)), "OnHandQty", signedQty, true);
                        int snbLine = alloc.V.ContainsKey("SnBLine") ? (int)Num(alloc, "SnBLine") : -1;
                        if (batchItem || serialItem)
                        {
                            var list = batchItem ? batchAbs : serialAbs;
                            if (snbLine < 0 || snbLine >= list.Count)
                                throw new StoreException(-10, $"Line {Str(line, "LineNum")}: bin allocation without a valid batch/serial line");
                            Upsert(c, batchItem ? "OBBQ" : "OSBQ", Keys(("ItemCode", item), ("BinAbs", bin), ("SnBMDAbs", list[snbLine]), ("WhsCode", side.Whs)), "OnHandQty", signedQty, true);
                        }
                    }
                }
            }
        }

        /// <summary>Finds or (on receipt) creates a batch or serial number and posts its warehouse quantity; returns its AbsEntry.</summary>
        private static int SnB(Company c, string master, string qtyTable, string item, string dist, Row r, (string Whs, int Sign, int Action)[] sides, double qty)
        {
            var found = Read(c, $@"SELECT ""AbsEntry"", ""SysNumber"" FROM {Q(master)} WHERE ""ItemCode"" = @i AND ""DistNumber"" = @d", ("i", item), ("d", dist)).FirstOrDefault();
            if (found == null && master == "OSRN" && Num(r, "SysSerial") > 0)
                found = Read(c, @"SELECT ""AbsEntry"", ""SysNumber"" FROM ""OSRN"" WHERE ""ItemCode"" = @i AND ""SysNumber"" = @s", ("i", item), ("s", (int)Num(r, "SysSerial"))).FirstOrDefault();
            if (found == null)
            {
                if (sides.Any(s => s.Sign < 0) || string.IsNullOrEmpty(dist))
                    throw new StoreException(-10, $"{(master == "OBTN" ? "Batch" : "Serial number")} '{dist}' of item {item} not found");
                int abs = (int)NewNumber(c, master, "AbsEntry");
                int sys = Convert.ToInt32(Scalar(c, $@"SELECT COALESCE(MAX(""SysNumber""), 0) + 1 FROM {Q(master)} WHERE ""ItemCode"" = @i", ("i", item)));
                var values = new Dictionary<string, object>(r.V, StringComparer.OrdinalIgnoreCase) { ["AbsEntry"] = abs, ["ItemCode"] = item, ["SysNumber"] = sys, ["DistNumber"] = dist };
                if (master == "OSRN" && r.V.ContainsKey("SuppSerial"))
                    values["MnfSerial"] = r.V["SuppSerial"];
                if (!values.ContainsKey("InDate"))
                    values["InDate"] = DateTime.Today;
                Insert(c, master, values);
                found = new Dictionary<string, object> { ["AbsEntry"] = abs, ["SysNumber"] = sys };
            }
            int absEntry = Convert.ToInt32(found["AbsEntry"]);
            foreach (var side in sides)
                Upsert(c, qtyTable, Keys(("ItemCode", item), ("SysNumber", found["SysNumber"]), ("WhsCode", side.Whs), ("MdAbsEntry", absEntry)), "Quantity", side.Sign * qty, true);
            return absEntry;
        }

        /// <summary>Adds delta to a quantity column of the row with the given keys (creating it); a strict quantity may not fall below zero.</summary>
        private static void Upsert(Company c, string table, Dictionary<string, object> keys, string column, double delta, bool strict)
        {
            var args = new List<(string, object)>();
            string where = Where(c, table, keys, args);
            args.Add(("d", (decimal)delta));
            if (Exec(c, $"UPDATE {Q(table)} SET {Q(column)} = COALESCE({Q(column)}, 0) + @d WHERE {where}", args.ToArray()) == 0)
                Insert(c, table, new Dictionary<string, object>(keys, StringComparer.OrdinalIgnoreCase) { [column] = delta });
            if (strict && Convert.ToDouble(Scalar(c, $"SELECT MIN({Q(column)}) FROM {Q(table)} WHERE {where}", args.ToArray()) ?? 0.0) < -1e-6)
                throw new StoreException(-10, $"Quantity falls into negative inventory ({table}: {string.Join(", ", keys.Values)})");
        }

        internal static string ToXml(BusinessObject bo)
        {
            // The XML here has a BO root, one element named after the object's class, and child
            // collections named after their properties. The DI API's GetAsXML gives a BOM root
            // with AdmInfo and elements named by table, so the two forms differ.
            return new System.Xml.Linq.XElement("BO", Element(bo.GetType().Name, bo.R)).ToString();
        }

        internal static void FromXml(BusinessObject bo, string xml) => bo.R = FromElement(bo, System.Xml.Linq.XElement.Parse(xml).Elements().First());

        private static Row FromElement(object owner, System.Xml.Linq.XElement e)
        {
            var row = new Row();
            foreach (var c in e.Elements())
            {
                string name = c.Name.LocalName;
                if (!c.HasElements)
                {
                    row.V[name] = c.Value;
                    continue;
                }
                var kid = NewKid(owner, name);
                var rows = c.Elements("row").Select(x => FromElement(RowType(kid), x)).ToList();
                if (kid is RowList l)
                    l.LoadRows(rows);
                else if (rows.Count > 0)
                    kid.R = rows[0];
                row.Kids[name] = kid;
            }
            return row;
        }

        private static System.Xml.Linq.XElement Element(string name, Row r) =>
            new System.Xml.Linq.XElement(name.TrimStart('@'), r.V.Select(kv => new System.Xml.Linq.XElement(kv.Key, kv.Value)),
                r.Kids.Select(k => new System.Xml.Linq.XElement(k.Key.TrimStart('@'), RowsOf(k.Value).Select(x => Element("row", x)))));
    }
}
