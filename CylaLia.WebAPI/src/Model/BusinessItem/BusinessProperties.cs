using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A list of named values; names compare without regard to case.
    public class BusinessProperties : List<BusinessProperty>
    {
        public BusinessProperties() { }
        public BusinessProperties(IEnumerable<BusinessProperty> properties) : base(properties) { }

        /// A document line from a query row: the row's values, WMSLineNum = index, the document's WhsCode/ToWhsCode where the row has none.
        public BusinessProperties(SimpleBusinessItem row, BusinessItem document, int index) : base(row.Header.Select(p => new BusinessProperty(p.Name, (object)p.Value)))
        {
            SetValue("WMSLineNum", index);
            foreach (var name in new[] { "WhsCode", "ToWhsCode" })
                if (!ContainsKey(name) && document.Header.ContainsKey(name)) SetValue(name, (object)document[name]);
        }

        public dynamic this[string name]
        {
            get => GetProperty(name)?.Value;
            set => SetValue(name, (object)value);
        }

        /// A line kept as a value under its Id.
        public void Add(SubBusinessItemContainer line) => Add(new BusinessProperty(line.Id, line));

        /// Adds a property of that name and value with the data type given as its number.
        public void Add(string name, object value, int dataType) => Add(new BusinessProperty(name, value) { DataType = (PropertyDataType)dataType });

        public BusinessProperty GetProperty(string name) => Find(p => string.Equals(p.Name, name, StringComparison.InvariantCultureIgnoreCase));
        public bool ContainsKey(string name) => GetProperty(name) != null;
        public T GetValue<T>(string name) => BusinessProperty.Convert<T>((object)GetProperty(name)?.Value);
        /// The value, or defaultValue when the property is missing or empty.
        public T GetValue<T>(string name, T defaultValue)
        {
            var v = (object)GetProperty(name)?.Value;
            return v == null || (v is string text && text.Length == 0) ? defaultValue : BusinessProperty.Convert<T>(v);
        }

        public dynamic TryGetSafe(string name) => GetProperty(name)?.Value;
        public object GetValueObject(string name) => GetProperty(name)?.Value;
        public dynamic Get(string name) => this[name];
        public void Set(string name, object value) => SetValue(name, value);

        public bool TryGetValue(string name, out dynamic value)
        {
            var p = GetProperty(name);
            value = p?.Value;
            return p != null;
        }

        /// Sets the value of the named property, adding the property when it is missing.
        public BusinessProperty SetValue(string name, object value)
        {
            var p = GetProperty(name);
            if (p == null) Add(p = new BusinessProperty { Name = name });
            p.Value = value;
            return p;
        }

        public void Replace(BusinessProperty property)
        {
            RemoveAll(p => string.Equals(p.Name, property.Name, StringComparison.InvariantCultureIgnoreCase));
            Add(property);
        }
    }
}
