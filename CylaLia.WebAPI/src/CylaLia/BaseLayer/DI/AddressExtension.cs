// The project's layer over the ERP's DI API: AddressExtension, passed through to SAPbobsCOM.AddressExtension.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// When DIObject wraps a DI API object as this interface, each member is passed by its accessor
    /// name and argument count to the object's member of the same name. A Dispose call inherited
    /// from IDisposable does nothing if the object has no Dispose.
    /// </summary>
    public interface AddressExtension : IDisposable
    {
        UserFields UserFields { get; }
        /// <summary>
        /// Each ShipTo and BillTo property is matched by accessor name, for example
        /// set_ShipToStreet with one argument.
        /// </summary>
        string ShipToStreet { get; set; }
        string ShipToStreetNo { get; set; }
        string ShipToBlock { get; set; }
        string ShipToBuilding { get; set; }
        string ShipToAddress2 { get; set; }
        string ShipToAddress3 { get; set; }
        string ShipToCity { get; set; }
        string ShipToZipCode { get; set; }
        string ShipToCounty { get; set; }
        string ShipToState { get; set; }
        string ShipToCountry { get; set; }
        string ShipToGlobalLocationNumber { get; set; }
        string BillToStreet { get; set; }
        string BillToStreetNo { get; set; }
        string BillToBlock { get; set; }
        string BillToBuilding { get; set; }
        string BillToAddress2 { get; set; }
        string BillToAddress3 { get; set; }
        string BillToCity { get; set; }
        string BillToZipCode { get; set; }
        string BillToCounty { get; set; }
        string BillToState { get; set; }
        string BillToCountry { get; set; }
        string BillToGlobalLocationNumber { get; set; }
    }
}
