using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;

namespace CylaLia.WMS.API.Requests
{
    /// A document as a request sends it and as it is read back, its lines settable as a whole.
    public class BusinessItemRequest : BusinessItem
    {
        /// The document lines (the first group of Childs, made when there is none).
        [JsonIgnore]
        public new List<SubBusinessItemContainer> Lines
        {
            get => base.Lines;
            set
            {
                if (Childs.Count == 0)
                    Childs.Add(new SubBusinessItem { Id = "Items" });
                Childs[0].Properties = value;
            }
        }
    }
}
