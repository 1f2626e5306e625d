// The project's layer over the ERP's DI API: SerialNumbers, passed through to SAPbobsCOM.SerialNumbers.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface SerialNumbers : Lines
    {
        string InternalSerialNumber { get; set; }
        int SystemSerialNumber { get; set; }
        string ManufacturerSerialNumber { get; set; }
        string BatchID { get; set; }
        string ItemCode { get; set; }
        double Quantity { get; set; }
        int BaseLineNumber { get; set; }
        DateTime ExpiryDate { get; set; }
        DateTime ManufactureDate { get; set; }
        DateTime ReceptionDate { get; set; }
        string Notes { get; set; }
    }
}
