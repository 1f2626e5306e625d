using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// Groups of lines (SubBusinessItem), also found by Id.
    public class SubItemCollection : List<SubBusinessItem>
    {
        public SubItemCollection(IEnumerable<SubBusinessItem> groups) : base(groups) { }

        /// The lines of the group with that Id (ignoring case), null when there is none.
        public List<SubBusinessItemContainer> this[string id] => this.FirstOrDefault(g => string.Equals(g.Id, id, System.StringComparison.InvariantCultureIgnoreCase))?.Properties;
    }
}
