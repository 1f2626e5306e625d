// The project's layer over the ERP's DI API: the members every business object has (SAPbobsCOM.BusinessObject in the stand-in).
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface BusinessObject : IDisposable
    {
        UserFields UserFields { get; }
        int Add();
        int Update();
        int Remove();
        string GetAsXML();
        void SaveToFile(string FileName);
        int UpdateFromXML(string FileName);
    }
}
