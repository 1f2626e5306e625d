// The project's layer over the ERP's DI API: GeneralData, passed through to SAPbobsCOM.GeneralData.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface GeneralData : IDisposable
    {
        UserFields UserFields { get; }
        int Add();
        int Update();
        int Remove();
        string GetAsXML();
        void SaveToFile(string FileName);
        int UpdateFromXML(string FileName);
        void SetProperty(string Name, object Value);
        dynamic GetProperty(string Name);
        GeneralDataCollection Child(string Name);
    }
}
