// The project's layer over the ERP's DI API: Fields, passed through to SAPbobsCOM.Fields.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Fields : IDisposable
    {
        int Count { get; }
        Field Item(object index);
    }
}
