// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a collection of service data rows reached by index.
using System.Collections.Generic;
using System.Linq;

namespace SAPbobsCOM
{
    public abstract class ItemList<T> : RowList where T : RowData, new()
    {
        internal List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T Item(object Index) => Items[System.Convert.ToInt32(Index)];

        public T Add()
        {
            var item = new T();
            Items.Add(item);
            return item;
        }

        public void Remove(int Index) => Items.RemoveAt(Index);

        internal override List<Row> Rows => Items.Select(i => i.R).ToList();

        internal override void LoadRows(List<Row> rows) => Items = rows.Select(r => new T { R = r }).ToList();
    }
}
