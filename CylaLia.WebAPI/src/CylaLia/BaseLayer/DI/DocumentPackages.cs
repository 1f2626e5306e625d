// The project's layer over the ERP's DI API: DocumentPackages, passed through to SAPbobsCOM.DocumentPackages.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface DocumentPackages : Lines
    {
        int Number { get; set; }
        string Type { get; set; }
        DocumentPackageItems Items { get; }
    }
}
