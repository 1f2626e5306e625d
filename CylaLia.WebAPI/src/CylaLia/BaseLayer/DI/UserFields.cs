// The project's layer over the ERP's DI API: UserFields, passed through to SAPbobsCOM.UserFields.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface UserFields : IDisposable
    {
        Fields Fields { get; }
        int Count { get; }
        Field Item(object Index);
    }
}
