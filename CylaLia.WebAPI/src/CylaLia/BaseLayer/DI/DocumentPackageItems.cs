// The project's layer over the ERP's DI API: DocumentPackageItems, passed through to SAPbobsCOM.DocumentPackageItems.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface DocumentPackageItems : Lines
    {
        string ItemCode { get; set; }
        double Quantity { get; set; }
        int UoMEntry { get; set; }
        double UnitsOfMeasurement { get; set; }
    }
}
