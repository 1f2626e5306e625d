// The project's layer over the ERP's DI API: Document_SpecialLines, passed through to SAPbobsCOM.Document_SpecialLines.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Document_SpecialLines : IDisposable
    {
        UserFields UserFields { get; }
        int Count { get; }
        void SetCurrentLine(int LineNum);
        void Add();
        void Delete();
        int AfterLineNumber { get; set; }
        string LineText { get; set; }
        BoDocSpecialLineType LineType { get; set; }
    }
}
