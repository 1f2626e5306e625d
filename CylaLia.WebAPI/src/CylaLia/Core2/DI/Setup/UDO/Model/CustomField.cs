using System.Collections.Generic;
using CylaLia.BaseLayer.DI;

namespace CylaLia.Core2.DI.Setup.UDO.Model
{
    /// One CUFD row: its name is the field's "U_" alias, its type from TypeID.
    public class CustomField : ICustomField
    {
        public string AliasID { get; set; }
        public string Description { get; set; }
        public BoFieldTypes FieldType { get; set; }
        public List<KeyValuePair<string, string>> ValidValuesMD { get; } = new List<KeyValuePair<string, string>>();

        public string GetName() => "U_" + AliasID;
        public new BoFieldTypes GetType() => FieldType;
        public string GetDescription() => Description;
    }
}
