using System.Collections.Generic;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.BO
{
    /// The definition of a business object (a file under BusinessObjects): its header properties and groups of lines.
    public class BusinessObject
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string WorkflowID { get; set; }
        public List<PropertyInfo> Header { get; set; } = new List<PropertyInfo>();
        public List<SubBusinessObject> Childs { get; set; } = new List<SubBusinessObject>();
    }
}
