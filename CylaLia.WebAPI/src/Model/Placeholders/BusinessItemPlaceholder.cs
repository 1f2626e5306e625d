/*
 * Exposes the first of the carried BusinessItems through shortcuts marked JsonIgnore, so only
 * WorkflowID and BusinessItems go into the JSON.
 */
using System.Collections.Generic;
using BI = CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.Placeholders
{
    /// Several BusinessItems sent together; the first is usually the document, the second the edited line.
    public class BusinessItemPlaceholder : PlaceholderBase
    {
        public string WorkflowID { get; set; }

        [JsonIgnore]
        public BI.BusinessItem First => BusinessItems.FirstOrDefault();
        [JsonIgnore]
        public BI.BusinessProperties Header => First?.Header;
        [JsonIgnore]
        public List<BI.SubBusinessItem> Childs => First?.Childs;
        [JsonIgnore]
        public List<BI.LicensePlate> LicensePlates => First?.LicensePlates;

        public dynamic this[string name]
        {
            // The getter gives null when there are no items, but the setter has no such check and
            // needs at least one item.
            get => First?[name];
            set => First[name] = value;
        }
    }
}
