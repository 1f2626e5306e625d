using System.Xml.Serialization;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.BO
{
    /// One property of a business object definition: its name, type and default value.
    public class PropertyInfo
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public PropertyDataType DataType { get; set; }
        [XmlAttribute] public bool Required { get; set; }
        public object DefaultValue { get; set; }

        /// User-defined fields are named U_...
        [XmlIgnore] public bool IsUdf => Name != null && Name.StartsWith("U_");
    }
}
