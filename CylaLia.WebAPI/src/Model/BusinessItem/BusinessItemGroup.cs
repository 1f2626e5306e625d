using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A set of named values of a business item: its header (Main) or one line of a named group; it shares the values it was made from.
    public class BusinessItemGroup
    {
        private readonly BusinessItem owner;

        public BusinessItemGroup(BusinessProperties properties, BusinessItem owner = null, ExistsEnum exists = ExistsEnum.EXISTS)
        {
            Properties = properties ?? new BusinessProperties();
            this.owner = owner;
            Exists = exists;
        }

        public BusinessProperties Properties { get; }

        /// The names of the values, in order.
        public IEnumerable<string> PropertiesNames => Properties.Select(p => p.Name).ToList();

        /// Whether the values were found (for an object read by its key).
        public ExistsEnum Exists { get; }

        public dynamic this[string name]
        {
            get => Properties[name];
            set => Properties[name] = value;
        }

        /// The lines of the owner's group of that name.
        public IEnumerable<BusinessItemGroup> SubBusinessItemContainers(string name) =>
            owner == null ? Enumerable.Empty<BusinessItemGroup>() : owner.SubBusinessItemContainers(name);
    }
}
