// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: one field of a recordset row or one user field.
using System;

namespace SAPbobsCOM
{
    public class Field
    {
        private readonly Recordset records;
        private readonly int index;
        private readonly Tuple<RowData, string> user;

        internal Field(Recordset records, int index, Tuple<RowData, string> user)
        {
            this.records = records;
            this.index = index;
            this.user = user;
        }

        public string Name => records != null ? records.Names[index] : user.Item2;

        /// <summary>The field's type, from its column (recordset) or its value (user field).</summary>
        public BoFieldTypes Type
        {
            get
            {
                var t = records != null ? records.Types[index] : (user.Item1.R.V.TryGetValue(user.Item2, out var v) ? v?.GetType() : null);
                return t == typeof(int) || t == typeof(short) || t == typeof(long) ? BoFieldTypes.db_Numeric
                    : t == typeof(decimal) || t == typeof(double) || t == typeof(float) ? BoFieldTypes.db_Float
                    : t == typeof(DateTime) ? BoFieldTypes.db_Date : BoFieldTypes.db_Alpha;
            }
        }

        public dynamic Value
        {
            get
            {
                if (records != null)
                    return records.ValueAt(index);
                if (user.Item1.R.V.TryGetValue(user.Item2, out var v) && !(v is DBNull))
                    return v;
                // A user field with no value reads as the ERP gives it: 0 for a numeric column, else "".
                string type = null;
                Store.RowColumns(user.Item1)?.TryGetValue(user.Item2, out type);
                return type == "numeric" || type == "double precision" || type == "real" ? 0.0 : type == "integer" || type == "smallint" || type == "bigint" ? (object)0 : "";
            }
            set
            {
                if (records != null)
                    throw new InvalidOperationException("Recordset fields are read-only");
                user.Item1.R.V[user.Item2] = RowData.FromValue((object)value);
            }
        }
    }
}
