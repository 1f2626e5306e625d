using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.Workflows
{
    /// The BusinessItem a workflow shows and edits.
    public class DataBinding
    {
        [XmlIgnore]
        public BusinessItem.BusinessItem Object { get; set; } = new BusinessItem.BusinessItem();
    }
}
