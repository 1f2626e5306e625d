using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.ApplicationDescription
{
    /// An icon of the start screen, by id and file.
    public class ImageDescription
    {
        [XmlAttribute]
        public string Uid { get; set; }
        [XmlAttribute]
        public string Path { get; set; }
    }
}
