using System.Collections.Generic;

namespace CylaLia.WebAPI.Model
{
    /// Logistics containers (pallets/trays) a transferred quantity travels in.
    public class MetadataContainer
    {
        public string HeaderCode { get; set; }
        public string DetailCode { get; set; }
        public string DetailName { get; set; }
        public string DistNumber { get; set; }
        /// The ERP object type of the document, as text.
        public string Object { get; set; }
        public List<MetadataContainerPallet> Pallets { get; set; } = new List<MetadataContainerPallet>();
    }
}
