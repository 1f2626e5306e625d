// The project's layer over the ERP's DI API: GeneralDataParams, passed through to SAPbobsCOM.GeneralDataParams.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface GeneralDataParams : IDisposable
    {
        void SetProperty(string Name, object Value);
        dynamic GetProperty(string Name);
    }
}
