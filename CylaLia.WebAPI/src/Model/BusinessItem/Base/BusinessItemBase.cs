/*
 * Holds an item's values in two property bags; the indexer and the GetValue and SetValue helpers
 * all go to Header, so UserFields is reached only through its own property.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem.Base
{
    /// The header values and user fields every business item has.
    public abstract partial class BusinessItemBase : IBusinessItemBase
    {
        public BusinessProperties Header { get; set; } = new BusinessProperties();
        public BusinessProperties UserFields { get; set; } = new BusinessProperties();

        /// <summary>
        /// Not serialized, so the names do not appear again beside Header in the JSON.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> Keys => Header.Select(p => p.Name);

        public dynamic this[string name]
        {
            get => Header[name];
            set => Header[name] = value;
        }

        public T GetValue<T>(string name) => Header.GetValue<T>(name);
        public T GetValue<T>(string name, T defaultValue) => Header.GetValue(name, defaultValue);
        public void SetValue(string name, object value) => Header.SetValue(name, value);
    }
}
