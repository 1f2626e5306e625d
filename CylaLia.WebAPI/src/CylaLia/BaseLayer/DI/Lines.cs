// The project's layer over the ERP's DI API: the members every line collection has (SAPbobsCOM.Lines in the stand-in).
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Lines : IDisposable
    {
        UserFields UserFields { get; }
        int Count { get; }
        void SetCurrentLine(int LineNum);
        void Add();
        void Delete();
    }
}
