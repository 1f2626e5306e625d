// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a collection of rows read and written through a current line.
using System;
using System.Collections.Generic;

namespace SAPbobsCOM
{
    public abstract class Lines : RowList
    {
        internal List<Row> All;
        internal int Cur;

        protected Lines()
        {
            All = new List<Row> { R };
        }

        public int Count => All.Count;

        public void SetCurrentLine(int LineNum)
        {
            // An out-of-range line number throws ArgumentOutOfRangeException here, whereas the DI
            // API raises a COMException.
            if (LineNum < 0 || LineNum >= All.Count)
                throw new ArgumentOutOfRangeException(nameof(LineNum));
            Cur = LineNum;
            R = All[LineNum];
        }

        public void Add()
        {
            R = new Row();
            All.Add(R);
            Cur = All.Count - 1;
        }

        public void Delete()
        {
            All.RemoveAt(Cur);
            if (All.Count == 0)
                All.Add(new Row());
            SetCurrentLine(Math.Min(Cur, All.Count - 1));
        }

        internal override List<Row> Rows => All;

        internal override void LoadRows(List<Row> rows)
        {
            All = rows.Count > 0 ? rows : new List<Row> { new Row() };
            SetCurrentLine(0);
        }
    }
}
