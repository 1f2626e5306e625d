using System;
using CylaLia.BaseLayer.DI;

namespace CylaLia.Core2.DI.Database
{
    /// The rows of a QueryManager query, read through the BaseLayer.DI recordset; disposing it frees the recordset.
    public class CTRecordset : IDisposable
    {
        private readonly Recordset recordset;

        public CTRecordset(SAPbobsCOM.Recordset recordset) { this.recordset = DIObject.Wrap<Recordset>(recordset); }

        public static implicit operator CTRecordset(SAPbobsCOM.Recordset recordset) => new CTRecordset(recordset);

        public Fields Fields => recordset.Fields;
        public int RecordCount => recordset.RecordCount;
        public bool EoF => recordset.EoF;
        public void MoveNext() => recordset.MoveNext();
        public void Dispose() => recordset.Dispose();
    }
}
