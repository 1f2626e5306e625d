using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class BusinessItem
    {
        /// The WMS instance the item is read and acted on in: the token of its connection.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WMSInstance { get; set; }

        /// The item as JSON.
        public string ToJSON() => JsonConvert.SerializeObject(this);
    }
}
