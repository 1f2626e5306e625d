using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A flat row of named values (list entries, query results).
    public partial class SimpleBusinessItem
    {
        public BusinessProperties Header { get; set; } = new BusinessProperties();

        /// Groups of lines under the row (e.g. a pick list's lines), null when none.
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.List<System.Collections.Generic.List<SubBusinessItemContainer>> SubBusinessItems { get; set; }

        public dynamic this[string name]
        {
            get => Header[name];
            set => Header[name] = value;
        }

        public T GetValue<T>(string name) => Header.GetValue<T>(name);
        public T GetValue<T>(string name, T defaultValue) => Header.GetValue(name, defaultValue);
        public void SetValue(string name, object value) => Header.SetValue(name, value);
        public bool ContainsProperty(string name) => Header.ContainsKey(name);

        /// A row taken as a line (sharing its values).
        public static implicit operator SubBusinessItemContainer(SimpleBusinessItem row) => row == null ? null : new SubBusinessItemContainer { Properties = row.Header };

        /// The lines under the row, all groups of SubBusinessItems taken together.
        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<SubBusinessItemContainer> SubLines => SubBusinessItems?.SelectMany(group => group) ?? Enumerable.Empty<SubBusinessItemContainer>();

        /// The lines the row's Container value (a line) holds: a storage unit content row's lines.
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemContainer Container
        {
            get => BusinessItemContainer.Of(Header, "Container");
            set => BusinessItemContainer.Keep(Header, "Container", value);
        }
    }
}
