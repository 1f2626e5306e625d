using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public class SubBusinessItemContainers : List<SubBusinessItemContainer>
    {
        public SubBusinessItemContainers() { }
        public SubBusinessItemContainers(IEnumerable<SubBusinessItemContainer> lines) : base(lines) { }
    }
}
