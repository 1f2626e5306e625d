using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CylaLia.BaseLayer.DI;

namespace CylaLia.ProcessForce.API.Core
{
    /// The lines of an add-on document (a child table): a cursor on the current line, and the lines one by one.
    public abstract class UdoLines<T> : IUDOChildBean, IUDFItems, IEnumerable<T>
    {
        protected readonly UdoBean Owner;
        protected readonly string ChildCode;
        private readonly GeneralDataCollection rows;
        private int current;

        protected UdoLines(UdoBean owner, string childCode, int current)
        {
            Owner = owner;
            ChildCode = childCode;
            rows = owner.Lines(childCode);
            this.current = current;
        }

        /// The current line; none when the cursor is before the first or past the last (a document without lines).
        private GeneralData Row => current >= 0 && current < rows.Count ? rows.Item(current) : null;

        public int Count => rows.Count;
        public int U_LineNum { get => Int(); set => Set(value); }
        public IUDFItems UDFItems => this;

        public void SetCurrentLine(int index) => current = index;

        /// A new last line, made current, numbered (and keyed) after the others.
        public void Add()
        {
            int next = this.Cast<IUDOChildBean>().Select(l => l.U_LineNum).DefaultIfEmpty(0).Max() + 1;
            int lineId = Enumerable.Range(0, rows.Count).Select(i => Convert.ToInt32(rows.Item(i).GetProperty("LineId") ?? 0)).DefaultIfEmpty(0).Max() + 1;
            rows.Add();
            current = rows.Count - 1;
            U_LineNum = next;
            Set(lineId, "LineId");
        }

        public void DelRowAtPos(int index) => rows.Remove(index);

        public void RemoveAt(int index) => rows.Remove(index);

        /// The line at that position, as its own cursor.
        protected abstract T At(int index);

        public IEnumerator<T> GetEnumerator() => Enumerable.Range(0, rows.Count).Select(At).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected string Get([CallerMemberName] string name = null) => Convert.ToString(Row?.GetProperty(name));
        protected int Int([CallerMemberName] string name = null) => Convert.ToInt32(Row?.GetProperty(name) ?? 0);
        protected double Number([CallerMemberName] string name = null) => Convert.ToDouble(Row?.GetProperty(name) ?? 0d);
        protected DateTime? Date([CallerMemberName] string name = null) => Row?.GetProperty(name) is DateTime d ? d : (DateTime?)null;
        /// Writes the current line's field; with no current line, a new line is added first.
        protected void Set(object value, [CallerMemberName] string name = null)
        {
            if (Row == null)
                Add();
            Row.SetProperty(name, value);
        }

        public bool Contains(string name) => Owner.HasField(ChildCode, name);

        public Field Item(string name) => Row.UserFields.Item(name);
    }
}
