using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A document or object as the clients send it: header values, groups of lines, storage units and user fields.
    public class BusinessItem : BusinessItemBase
    {
        public string WorkflowID { get; set; }
        public List<SubBusinessItem> Childs { get; set; } = new List<SubBusinessItem>();
        public List<LicensePlate> LicensePlates { get; set; } = new List<LicensePlate>();

        [JsonIgnore]
        public BusinessProperties Properties => Header;
    }
}
