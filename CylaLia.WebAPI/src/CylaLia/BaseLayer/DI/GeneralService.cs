// The project's layer over the ERP's DI API: GeneralService, passed through to SAPbobsCOM.GeneralService.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface GeneralService : IDisposable
    {
        dynamic GetDataInterface(GeneralServiceDataInterfaces id);
        GeneralData GetByParams(GeneralDataParams GeneralDataParams);
        GeneralDataParams Add(GeneralData GeneralData);
        void Update(GeneralData GeneralData);
    }
}
