// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the fields of a recordset row or of a row's user fields.
using System;
using System.Linq;

namespace SAPbobsCOM
{
    public class Fields
    {
        internal readonly Recordset Records;
        internal readonly UserFields User;

        internal Fields(Recordset records)
        {
            Records = records;
        }

        internal Fields(UserFields user)
        {
            User = user;
        }

        public int Count => Records != null ? Records.Names.Count : User.Owner.R.V.Keys.Count(k => k.StartsWith("U_", StringComparison.OrdinalIgnoreCase));

        public Field Item(object index)
        {
            if (Records != null)
            {
                int i = index is string n ? Records.Names.FindIndex(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(index);
                if (i < 0 || i >= Records.Names.Count)
                    throw new IndexOutOfRangeException("Field not found: " + index);
                return new Field(Records, i, null);
            }
            string name = index is string s ? s : User.Owner.R.V.Keys.Where(k => k.StartsWith("U_", StringComparison.OrdinalIgnoreCase)).ElementAt(Convert.ToInt32(index));
            return new Field(null, -1, new Tuple<RowData, string>(User.Owner, name));
        }
    }
}
