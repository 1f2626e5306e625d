// The project's layer over the ERP's DI API: Attachments2_Lines, passed through to SAPbobsCOM.Attachments2_Lines.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Attachments2_Lines : Lines
    {
        string SourcePath { get; set; }
        string FileName { get; set; }
        string FileExtension { get; set; }
        BoYesNoEnum Override { get; set; }
    }
}
