// The project's layer over the ERP's DI API: BusinessPartners, passed through to SAPbobsCOM.BusinessPartners.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface BusinessPartners : IDisposable
    {
        UserFields UserFields { get; }
        int Add();
        int Update();
        int Remove();
        string GetAsXML();
        void SaveToFile(string FileName);
        int UpdateFromXML(string FileName);
        string CardCode { get; set; }
        string CardName { get; set; }
        string CardType { get; set; }
        bool GetByKey(string CardCode);
    }
}
