using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A named group of lines of a BusinessItem (Childs[0] holds the document lines).
    public class SubBusinessItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<SubBusinessItemContainer> Properties { get; set; } = new SubBusinessItemContainers();
    }
}
