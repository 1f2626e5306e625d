// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the user-defined fields (U_*) of a row: every U_ column of its table.
using System.Linq;

namespace SAPbobsCOM
{
    public class UserFields
    {
        internal readonly RowData Owner;

        internal UserFields(RowData owner)
        {
            Owner = owner;
        }

        public Fields Fields => new Fields(this);

        public int Count => Fields.Count;

        public Field Item(object Index) => Fields.Item(Index);
    }
}
