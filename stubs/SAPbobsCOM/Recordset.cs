// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a query's rows, read with a cursor.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SAPbobsCOM
{
    public class Recordset : IDisposable
    {
        private readonly Company company;
        internal List<string> Names = new List<string>();
        internal List<Type> Types = new List<Type>();
        internal List<object[]> Rows = new List<object[]>();
        private int pos;

        internal Recordset(Company company)
        {
            this.company = company;
        }

        internal Recordset(IEnumerable<string> names, IEnumerable<object[]> rows)
        {
            Names.AddRange(names);
            Names.ForEach(n => Types.Add(typeof(string)));
            Rows.AddRange(rows);
        }

        public void DoQuery(string QueryStr) => company.Query(() => Run(ResultSetCall(LimitForTop(QueryStr))));

        /// <summary>The stand-in's form for values as parameters: @name in the SQL, the value under name.</summary>
        public void DoQuery(string QueryStr, IDictionary<string, object> parameters) =>
            company.Query(() => Run(LimitForTop(QueryStr), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(parameters ?? new Dictionary<string, object>(), p => (p.Key, p.Value)))));

        private static readonly Regex call = new Regex(@"^\s*CALL\s+(""([^""]+)""|(\w+))\s*\((.*)\)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>A CALL of a procedure that gives a result set, as the database has it: PostgreSQL's form of such a procedure is a
        /// set-returning function (its CALL gives at most one row), whose rows a SELECT gives.</summary>
        private string ResultSetCall(string sql)
        {
            var m = call.Match(sql);
            if (!m.Success)
                return sql;
            // An unquoted name is lowercased, because PostgreSQL folds unquoted identifiers to
            // lower case; a quoted name keeps its case, so the pg_proc lookup matches the stored
            // name.
            string name = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value.ToLowerInvariant();
            using (var cmd = company.Command(@"SELECT COUNT(*) FROM pg_proc WHERE proname = @n AND proretset", ("n", name)))
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                    return sql;
            return "SELECT * FROM " + m.Groups[1].Value + "(" + m.Groups[4].Value + ")";
        }

        private static readonly Regex top = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);

        /// <summary>HANA's SELECT TOP n, which PostgreSQL lacks, as a LIMIT n at the end of that (sub)query.</summary>
        private static string LimitForTop(string sql)
        {
            for (var m = top.Match(sql); m.Success; m = top.Match(sql))
            {
                int end = m.Index + m.Length, depth = 0;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '\'' || c == '"')
                        end = sql.IndexOf(c, end + 1) is int close && close < 0 ? sql.Length - 1 : close;
                    else if (c == '(')
                        depth++;
                    else if (c == ')' && depth-- == 0 || c == ';' && depth == 0)
                        break;
                }
                end = Math.Min(end, sql.Length);
                // For example, "SELECT TOP 5 x FROM t;" becomes "SELECT x FROM t LIMIT 5 ;";
                // inside "(SELECT TOP 1 a FROM t)", the scan stops at the closing bracket, so
                // LIMIT 1 lands inside that subquery. HANA itself would run TOP as written.
                sql = sql.Substring(0, m.Index) + "SELECT" + m.Groups[1].Value + " " + sql.Substring(m.Index + m.Length, end - m.Index - m.Length)
                    + " LIMIT " + m.Groups[2].Value + " " + sql.Substring(end);
            }
            return sql;
        }

        internal void Run(string sql, params (string Name, object Value)[] args)
        {
            Names.Clear();
            Types.Clear();
            Rows.Clear();
            pos = 0;
            using (var cmd = company.Command(sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    Names.Clear();
                    Types.Clear();
                    Rows.Clear();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Names.Add(reader.GetName(i));
                        Types.Add(reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        Rows.Add(row);
                    }
                }
                while (reader.NextResult());
            }
        }

        internal object ValueAt(int i)
        {
            if (pos < 0 || pos >= Rows.Count)
                return DefaultOf(Types[i]);
            object v = Rows[pos][i];
            if (v == null || v is DBNull)
                return DefaultOf(Types[i]);
            switch (v)
            {
                case short s: return (int)s;
                case long l: return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case decimal d: return (double)d;
                case float f: return (double)f;
                case char c: return c.ToString();
                default: return v;
            }
        }

        private static object DefaultOf(Type t)
        {
            if (t == typeof(string) || t == typeof(char))
                return "";
            if (t == typeof(DateTime))
                return new DateTime(1899, 12, 30);
            if (t == typeof(decimal) || t == typeof(double) || t == typeof(float))
                return 0.0;
            if (t == typeof(short) || t == typeof(int) || t == typeof(long))
                return 0;
            return t != null && t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        public Fields Fields => new Fields(this);

        public int RecordCount => Rows.Count;

        public bool EoF => pos >= Rows.Count;

        public bool BoF => Rows.Count == 0 || pos < 0;

        public void MoveNext() => pos++;

        public void MovePrevious() => pos--;

        public void MoveFirst() => pos = 0;

        public void MoveLast() => pos = Rows.Count - 1;

        /// <summary>
        /// This releases nothing, whereas the DI API's Recordset is a COM object that callers free
        /// with Marshal.ReleaseComObject.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
