// The project's layer over the ERP's DI API: BusinessPartners, passed through to SAPbobsCOM.BusinessPartners.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface BusinessPartners : BusinessObject
    {
        string CardCode { get; set; }
        string CardName { get; set; }
        string CardType { get; set; }
        bool GetByKey(string CardCode);
    }
}
