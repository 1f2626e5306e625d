// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: one row of values, keyed by table column name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SAPbobsCOM
{
    public class Row
    {
        internal Dictionary<string, object> V = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, object> Kids = new Dictionary<string, object>();
        internal bool IsEmpty => V.Count == 0;
    }

    public abstract class RowData : IDisposable
    {
        internal Row R = new Row();

        /// <summary>The object or collection this collection of rows was taken from, and its name there (what its table is found by).</summary>
        internal RowData Parent;
        internal string KidName;

        private const string TreeTypes = "NASPTI";

        internal static object ToValue(Type t, object v)
        {
            if (v == null || v is DBNull)
                return t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v))
                return v;
            if (t == typeof(BoYesNoEnum))
                return v is string s ? (s == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO) : Enum.ToObject(t, Convert.ToInt32(v));
            if (t == typeof(BoStatus) && v is string st)
                return st == "C" ? BoStatus.bost_Close : BoStatus.bost_Open;
            if (t == typeof(BoItemTreeTypes) && v is string tt)
                return (BoItemTreeTypes)Math.Max(0, TreeTypes.IndexOf(tt, StringComparison.Ordinal));
            if (t.IsEnum)
                return Enum.ToObject(t, Convert.ToInt32(v, CultureInfo.InvariantCulture));
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        internal static object FromValue(object v)
        {
            if (v is BoYesNoEnum yn)
                return yn == BoYesNoEnum.tYES ? "Y" : "N";
            if (v is BoStatus st)
                return st == BoStatus.bost_Close ? "C" : "O";
            if (v is BoItemTreeTypes tt)
                return TreeTypes[(int)tt].ToString();
            if (v is Enum)
                return Convert.ToInt32(v);
            return v;
        }

        protected T G<T>([CallerMemberName] string col = null) => (T)ToValue(typeof(T), R.V.TryGetValue(col, out var v) ? v : null);

        protected void S(object v, [CallerMemberName] string col = null) => R.V[col] = FromValue(v);

        protected T Kid<T>([CallerMemberName] string name = null) where T : new()
        {
            if (!R.Kids.TryGetValue(name, out var k))
                R.Kids[name] = k = new T();
            if (k is RowData kid)
            {
                kid.Parent = this;
                kid.KidName = name;
            }
            return (T)k;
        }

        public UserFields UserFields => new UserFields(this);

        public virtual void Dispose()
        {
        }
    }
}
