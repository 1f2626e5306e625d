using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model
{
    /// The documents a search found, each with its fields and its lines.
    public class BusinessItemDataContainer
    {
        public List<BusinessItemData> BusinessItems { get; } = new List<BusinessItemData>();
    }

    /// Standard fields are the document's own; custom fields are those the search adds to them.
    public enum BusinessItemFieldType { Standard, Custom }

    public class BusinessItemField
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public BusinessItemFieldType Type { get; set; }
    }

    public class BusinessItemData
    {
        public List<BusinessItemField> Fields { get; } = new List<BusinessItemField>();
        public List<BusinessItemData> Lines { get; } = new List<BusinessItemData>();

        /// The field of that name (standard and custom fields share their names; a field of the kind asked for, with no value, when there is none).
        public BusinessItemField GetField(string name, BusinessItemFieldType type = BusinessItemFieldType.Standard) =>
            Fields.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.InvariantCultureIgnoreCase))
            ?? new BusinessItemField { Name = name, Type = type };
    }
}
