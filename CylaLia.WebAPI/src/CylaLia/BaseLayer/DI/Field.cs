// The project's layer over the ERP's DI API: Field, passed through to SAPbobsCOM.Field.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Field : IDisposable
    {
        string Name { get; }
        BoFieldTypes Type { get; }
        dynamic Value { get; set; }
    }
}
