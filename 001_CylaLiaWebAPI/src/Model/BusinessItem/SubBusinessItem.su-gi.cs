using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class SubBusinessItem
    {
        /// The group's position among its parent's groups.
        [Newtonsoft.Json.JsonIgnore]
        public int Line { get; set; }

        /// The group's lines (Properties).
        [Newtonsoft.Json.JsonIgnore]
        public List<SubBusinessItemContainer> Childs => Properties;

        /// The group's lines (Properties).
        [Newtonsoft.Json.JsonIgnore]
        public List<SubBusinessItemContainer> SubBusinessItemContainerLines => Properties;
    }
}
