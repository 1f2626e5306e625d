using System.Collections.Generic;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.BO
{
    /// A group of lines of a business object definition (the properties of each line).
    public class SubBusinessObject
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string Name { get; set; }
        public List<PropertyInfo> Properties { get; set; } = new List<PropertyInfo>();
    }
}
