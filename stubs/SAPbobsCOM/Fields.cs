// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the fields of a recordset row or of a row's user fields.
using System;
using System.Collections.Generic;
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

        /// <summary>The user fields of the row's table (as the ERP has every user field of a table on each row), else those set on the row.</summary>
        private List<string> UserNames => Store.UserColumns(User.Owner) ?? User.Owner.R.V.Keys.Where(k => k.StartsWith("U_", StringComparison.OrdinalIgnoreCase)).ToList();

        public int Count => Records != null ? Records.Names.Count : UserNames.Count;

        public Field Item(object index)
        {
            if (Records != null)
            {
                int i = index is string n ? Records.Names.FindIndex(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(index);
                if (i < 0 || i >= Records.Names.Count)
                    throw new IndexOutOfRangeException("Field not found: " + index);
                return new Field(Records, i, null);
            }
            string name = index is string s ? s : UserNames[Convert.ToInt32(index)];
            return new Field(null, -1, new Tuple<RowData, string>(User.Owner, name));
        }
    }
}
