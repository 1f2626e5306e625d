using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.Workflows.Steps
{
    /// A step shown as a form with a caption (element WebForm in a workflow file).
    public class WebForm : Step
    {
        [XmlAttribute]
        public string Caption { get; set; }
    }
}
