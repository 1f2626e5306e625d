/*
 * A list of ChildItem rows that describes its columns through ITypedList: the property descriptors
 * are built from the first row's property names, so all rows are bound with that row's layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
namespace CylaLia.WebAPI.Model
{
    public class ChildItems : List<ChildItem>, ITypedList
    {
        public ChildItems() : base()
        {
            Columns = new List<string>();
        }

        public List<string> Columns { get; private set; }
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {

            // Only the top-level list is described; any list accessor, meaning a nested relation,
            // throws.
            if (listAccessors == null || listAccessors.Length == 0)
            {

                var list = new List<PropertyDescriptor>();

                // An empty list yields an empty descriptor collection.
                if (this.Count > 0)
                {
                    var item = this[0];

                    foreach (var property in item.Properties)
                        list.Add(new ChildItemPropertyDescriptor(property.Name));
                }

               
                // true marks the collection read-only.
                return new PropertyDescriptorCollection(list.ToArray(), true);

            }
            else
                throw new NotImplementedException("Relations not implemented");


        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            throw new NotImplementedException();
        }
    }
}
