using System.Xml;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.Workflows
{
    /// One step (form) of a workflow; its content is kept as written in the workflow file.
    public class Step
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Uid { get; set; }
        /// The step's controls.
        [XmlArray("Items"), XmlArrayItem("Item")]
        public AppDescription.Item[] Items { get; set; } = new AppDescription.Item[0];

        /// The step's condition (null when it has none).
        public Condition Condition { get; set; }

        [XmlAnyElement]
        public XmlElement[] Content { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] Attributes { get; set; }
    }
}
