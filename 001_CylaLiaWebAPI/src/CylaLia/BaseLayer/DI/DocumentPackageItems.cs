// The project's layer over the ERP's DI API: DocumentPackageItems, passed through to SAPbobsCOM.DocumentPackageItems.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface DocumentPackageItems : IDisposable
    {
        UserFields UserFields { get; }
        int Count { get; }
        void SetCurrentLine(int LineNum);
        void Add();
        void Delete();
        string ItemCode { get; set; }
        double Quantity { get; set; }
        int UoMEntry { get; set; }
        string UnitsOfMeasurement { get; set; }
    }
}
