using System.Collections.Generic;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class LicensePlate
    {
        /// The unit's named groups of line data (e.g. its pick order lines), found by name.
        public SubItemCollection SubBusinessItems { get; } = new SubItemCollection(new SubBusinessItem[0]);

        /// The unit's content lines.
        [JsonIgnore]
        public List<SubBusinessItemContainer> Items => Lines;

        /// The unit's key (DocEntry).
        [JsonIgnore]
        public int ObjectKey => GetValue("DocEntry", 0);

        /// The units inside the unit.
        [JsonIgnore]
        public List<LicensePlate> SubLicensePlates => LicensePlates;

        /// Whether the unit's data is out of date (to be read again).
        [JsonIgnore]
        public bool Invalidated { get; private set; }

        public void Invalidate() => Invalidated = true;

        /// The lines of the group of that name, none when there is no such group.
        public List<SubBusinessItemContainer> GetSubBusinessItemsContainer(string name) => SubBusinessItems[name] ?? new List<SubBusinessItemContainer>();
    }
}
