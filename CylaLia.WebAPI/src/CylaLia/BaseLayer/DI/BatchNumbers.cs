// The project's layer over the ERP's DI API: BatchNumbers, passed through to SAPbobsCOM.BatchNumbers.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface BatchNumbers : Lines
    {
        string BatchNumber { get; set; }
        double Quantity { get; set; }
        int BaseLineNumber { get; set; }
        string ManufacturerSerialNumber { get; set; }
        string InternalSerialNumber { get; set; }
        DateTime ExpiryDate { get; set; }
        DateTime ManufacturingDate { get; set; }
        DateTime AddmisionDate { get; set; }
        string Location { get; set; }
        string Notes { get; set; }
    }
}
