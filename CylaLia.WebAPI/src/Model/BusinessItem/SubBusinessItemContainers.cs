using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public class SubBusinessItemContainers : List<SubBusinessItemContainer>
    {
        public SubBusinessItemContainers() { }
        public SubBusinessItemContainers(IEnumerable<SubBusinessItemContainer> lines) : base(lines) { }

        /// The first line whose value of name equals value (compared as text), null when none.
        public SubBusinessItemContainer this[object value, string name] => Find(s => Equals(System.Convert.ToString(s.Properties.GetValueObject(name)), System.Convert.ToString(value)));

        public void AddContainer(SubBusinessItemContainer container) => Add(container);
    }
}
