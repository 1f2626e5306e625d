using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class SimpleBusinessItem
    {
        /// The lines under the row, all groups of SubBusinessItems taken together.
        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<SubBusinessItemContainer> SubLines => SubBusinessItems?.SelectMany(group => group) ?? Enumerable.Empty<SubBusinessItemContainer>();
    }
}
