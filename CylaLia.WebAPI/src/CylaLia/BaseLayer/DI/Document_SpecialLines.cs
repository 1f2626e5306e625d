// The project's layer over the ERP's DI API: Document_SpecialLines, passed through to SAPbobsCOM.Document_SpecialLines.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Document_SpecialLines : Lines
    {
        int AfterLineNumber { get; set; }
        string LineText { get; set; }
        BoDocSpecialLineType LineType { get; set; }
    }
}
