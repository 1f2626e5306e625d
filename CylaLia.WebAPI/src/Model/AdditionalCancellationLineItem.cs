using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// A movement to reverse when a transfer is cancelled: by containers, else by license plates.
    public class AdditionalCancellationLineItem
    {
        public string ItemCode { get; set; }
        public string FromWarehouse { get; set; }
        public string Warehouse { get; set; }
        public string FromLicensePlateId { get; set; }
        public List<SubBusinessItemContainer> Containers { get; set; } = new List<SubBusinessItemContainer>();
        public List<SubBusinessItemContainer> LicensePlates { get; set; } = new List<SubBusinessItemContainer>();
        public List<MetadataContainer> MetaDataContainers { get; set; } = new List<MetadataContainer>();
    }
}
