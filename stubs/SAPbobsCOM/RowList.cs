// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: what the store needs of any collection of child rows.
using System.Collections.Generic;

namespace SAPbobsCOM
{
    public abstract class RowList : RowData
    {
        internal abstract List<Row> Rows { get; }

        internal abstract void LoadRows(List<Row> rows);
    }
}
