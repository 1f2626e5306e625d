using System.Collections.Generic;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// One line: its values, sub lines (batches, serials, storage), bin allocations and user fields.
    public class SubBusinessItemContainer
    {
        public string Name { get; set; }
        public BusinessProperties Properties { get; set; } = new BusinessProperties();
        public List<SubBusinessItemContainer> SubLines { get; set; } = new List<SubBusinessItemContainer>();
        public List<SubBusinessItemContainer> BinAllocations { get; set; } = new List<SubBusinessItemContainer>();
        public List<SubBusinessItemContainer> BatchNumbers { get; set; } = new List<SubBusinessItemContainer>();
        public List<SubBusinessItemContainer> SerialNumbers { get; set; } = new List<SubBusinessItemContainer>();
        public BusinessProperties UserFields { get; set; } = new BusinessProperties();

        [JsonIgnore]
        public BusinessProperties Header => Properties;

        public dynamic this[string name]
        {
            get => Properties[name];
            set => Properties[name] = value;
        }

        public T GetValue<T>(string name) => Properties.GetValue<T>(name);
        public T GetValue<T>(string name, T defaultValue) => Properties.GetValue(name, defaultValue);
        public void SetValue(string name, object value) => Properties.SetValue(name, value);
        public void AddUserMember(string name, object value) => UserFields.SetValue(name, value);
        public bool HasUserField(string name) => UserFields.ContainsKey(name);

        /// A deep copy of the line.
        public object Clone() => Force.DeepCloner.DeepClonerExtensions.DeepClone(this);
    }
}
