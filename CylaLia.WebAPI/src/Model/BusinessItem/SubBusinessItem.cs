using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A named group of lines of a BusinessItem (Childs[0] holds the document lines).
    public partial class SubBusinessItem
    {
        /// The group's Id ("" when none was given, as a new group or a view's group without one: its readers compare it as text).
        public string Id { get => id ?? ""; set => id = value; }
        private string id;
        public string Name { get; set; }
        public List<SubBusinessItemContainer> Properties { get; set; } = new SubBusinessItemContainers();

        /// Adds a line holding the properties.
        public void Add(BusinessProperties properties) => Properties.Add(new SubBusinessItemContainer { Properties = properties });

        /// The group's lines, as foreach walks them.
        public IEnumerator<SubBusinessItemContainer> GetEnumerator() => Properties.GetEnumerator();

        /// A deep copy of the group.
        public SubBusinessItem Clone() => Force.DeepCloner.DeepClonerExtensions.DeepClone(this);

        /// A value of the group's first line (the group taken as one line).
        public dynamic this[string name]
        {
            get => Properties.FirstOrDefault()?[name];
            set
            {
                if (Properties.Count == 0) Properties.Add(new SubBusinessItemContainer());
                Properties[0][name] = value;
            }
        }

        /// The group taken as its first line.
        public static implicit operator SubBusinessItemContainer(SubBusinessItem group) => group?.Properties.FirstOrDefault();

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
