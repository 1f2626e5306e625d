// The project's layer over the ERP's DI API: Recordset, passed through to SAPbobsCOM.Recordset.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Recordset : IDisposable
    {
        void DoQuery(string QueryStr);
        Fields Fields { get; }
        int RecordCount { get; }
        bool EoF { get; }
        bool BoF { get; }
        void MoveNext();
        void MovePrevious();
        void MoveFirst();
        void MoveLast();
    }
}
