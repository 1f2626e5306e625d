// The project's layer over the ERP's DI API: GeneralDataCollection, passed through to SAPbobsCOM.GeneralDataCollection.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface GeneralDataCollection : IDisposable
    {
        int Count { get; }
        GeneralData Item(object Index);
        GeneralData Add();
        void Remove(int Index);
        UserFields UserFields { get; }
    }
}
