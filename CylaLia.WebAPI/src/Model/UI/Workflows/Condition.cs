using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.Workflows
{
    /// The condition of a step (<Condition Field="..."/>): the field of the bound object that decides whether the step is shown.
    public class Condition
    {
        [XmlAttribute]
        public string Field { get; set; }
    }
}
