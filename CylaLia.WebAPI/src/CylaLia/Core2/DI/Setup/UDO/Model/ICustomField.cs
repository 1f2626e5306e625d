using System.Collections.Generic;
using CylaLia.BaseLayer.DI;

namespace CylaLia.Core2.DI.Setup.UDO.Model
{
    /// A user-defined field of an ERP table (CUFD), with its valid values (UFD1).
    public interface ICustomField
    {
        string GetName();
        new BoFieldTypes GetType();
        string GetDescription();
        List<KeyValuePair<string, string>> ValidValuesMD { get; }
    }
}
