using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A document being built on a terminal: its header, its lines (SubLines) and the bin allocations of the lines (by LineId);
    /// or the lines a line holds (a storage unit content's), kept in that line's SubLines.
    public class BusinessItemContainer
    {
        private readonly SubBusinessItemContainer holder;
        private ContainerLines subLines = new ContainerLines();

        public BusinessItemContainer() { }

        /// The container of the lines the line holds.
        public BusinessItemContainer(SubBusinessItemContainer holder)
        {
            this.holder = holder;
        }

        public BusinessHeader Header { get; set; } = new BusinessHeader();

        public ContainerLines SubLines
        {
            get => holder == null ? subLines : new ContainerLines(holder.SubLines);
            set
            {
                if (holder == null) subLines = value;
                else
                {
                    holder.SubLines.Clear();
                    holder.SubLines.AddRange(value);
                }
            }
        }
        public List<SubBusinessItemContainer> BinAllocations { get; set; } = new List<SubBusinessItemContainer>();

        public T GetValue<T>(string name) => Header.GetValue<T>(name);

        /// The container of the line kept as the named value (one sent as JSON is read and kept as a line); null without one.
        public static BusinessItemContainer Of(BusinessProperties values, string name)
        {
            var value = values.GetValueObject(name);
            if (value is Newtonsoft.Json.Linq.JObject json) values.SetValue(name, value = json.ToObject<SubBusinessItemContainer>());
            return value is SubBusinessItemContainer holder ? new BusinessItemContainer(holder) : null;
        }

        /// Keeps the container as the named value: as the line holding its lines.
        public static void Keep(BusinessProperties values, string name, BusinessItemContainer container)
        {
            SubBusinessItemContainer holder = container?.holder;
            if (container != null && holder == null)
            {
                holder = new SubBusinessItemContainer();
                holder.SubLines.AddRange(container.SubLines);
            }
            values.SetValue(name, holder);
        }

        /// Drops the bin allocations that were added without quantity and are not saved (InDB not true).
        public void DeleteBinAllocationForCurrentItem() =>
            BinAllocations.RemoveAll(b => b.GetValue<double>("Quantity") == 0 && !b.GetValue<bool>("InDB"));

        /// A new, not saved line like the one with that LineId, without quantity, under the next LineId.
        public ContainerLine CopyLine(int lineId)
        {
            var source = SubLines.First(l => l.GetValue<int>("LineId") == lineId);
            var copy = source.Clone<ContainerLine>();
            copy["LineId"] = SubLines.Select(l => l.GetValue<int>("LineId")).DefaultIfEmpty(-1).Max() + 1;
            copy["Quantity"] = 0.0;
            copy["InDB"] = false;
            return copy;
        }

        /// Whether a line of the item is on the document.
        public bool CheckIfItemAlreadyAdded(string itemCode) =>
            SubLines.Any(l => string.Equals(l.GetValue<string>("ItemCode"), itemCode, System.StringComparison.InvariantCultureIgnoreCase));
    }
}
