// The project's layer over the ERP's DI API: GeneralData, passed through to SAPbobsCOM.GeneralData.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface GeneralData : BusinessObject
    {
        void SetProperty(string Name, object Value);
        dynamic GetProperty(string Name);
        GeneralDataCollection Child(string Name);
    }
}
