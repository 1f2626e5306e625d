using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A form as the goods issue screen posts it (POST api/GI): header values and its lines, each line with its sub-containers
    /// (batches, serials, bins, storage units).
    public class BusinessItem<TProp> : BusinessItemBase where TProp : BusinessProperty
    {
        public List<Container> Containers { get; set; } = new List<Container>();

        /// The lines of the form (the list itself: changing it changes the form).
        public List<Container> GetContainers() => Containers;

        public class Container
        {
            public BusinessProperties Properties { get; set; } = new BusinessProperties();
            public List<SubBusinessItemContainer> Containers { get; set; } = new List<SubBusinessItemContainer>();

            public dynamic this[string name]
            {
                get => Properties[name];
                set => Properties[name] = value;
            }

            public T GetValue<T>(string name) => Properties.GetValue<T>(name);

            /// The line as it is posted: a copy whose first value is the quantity to issue (the selected quantity when there is one),
            /// with copies of its sub-containers, a storage unit among them (shown in units "STU") named by its SUCode under this line.
            public List<Container> PrepareContainers()
            {
                double selected = GetValue<double>("SelectedQty");
                var line = new Container();
                line.Properties.Add(new BusinessProperty("Quantity", selected > 0 ? selected : GetValue<double>("Quantity")));
                line.Properties.AddRange(Properties.Where(p => p.Name != "Quantity").Select(p => new BusinessProperty(p.Name, (object)p.Value)));
                foreach (var sub in Containers)
                {
                    var copy = new SubBusinessItemContainer();
                    copy.Properties.Add(new BusinessProperty("DistNumber", sub.GetValue<string>("DistNumber")));
                    copy.Properties.Add(new BusinessProperty("Quantity", sub.GetValue<double>("Quantity")));
                    copy.Properties.AddRange(sub.Properties.Where(p => p.Name != "DistNumber" && p.Name != "Quantity").Select(p => new BusinessProperty(p.Name, (object)p.Value)));
                    if (sub.GetValue<string>("DisplayQty") == "STU")
                    {
                        copy["SUCode"] = sub.GetValue<string>("DistNumber");
                        copy["ParentWMSLineNum"] = GetValue<int>("WMSLineNum");
                    }
                    line.Containers.Add(copy);
                }
                return new List<Container> { line };
            }
        }
    }
}
