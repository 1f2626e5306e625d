using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.StorageUnit
{
    /// A content line of a storage unit: its values are those of the @CT_WMS_STU1 content row it is saved as (Type atContainer: a unit inside).
    public class StorageUnitLine : BusinessItem.BusinessItem
    {
        public StorageUnitLine() { }

        public StorageUnitLine(BOManager manager) { }

        /// The line of a stored content row (sharing its values and batch/serial rows).
        public StorageUnitLine(SubBusinessItemContainer row)
        {
            Row = row;
            Header = row.Properties;
            if (row.GetValue<string>("ItemType") == "SU") Type = StorageUnitType.atContainer;
        }

        [JsonIgnore] public SubBusinessItemContainer Row { get; private set; } = new SubBusinessItemContainer();
        [JsonIgnore] public StorageUnitType Type { get => GetValue<StorageUnitType>("Type"); set => SetValue("Type", value); }
        public List<SerialNumberDetail> SerialDetails { get; set; } = new List<SerialNumberDetail>();
        public List<BatchDetail> BatchDetails { get; set; } = new List<BatchDetail>();

        /// The content row the line is saved as (a line without batches/serials from its own values).
        internal SubBusinessItemContainer ToRow()
        {
            Row.Properties = Header;
            if (Type == StorageUnitType.atContainer) Row["ItemType"] = "SU";
            var details = SerialDetails.Cast<SubBusinessItemContainer>().Concat(BatchDetails).Where(d => !string.IsNullOrEmpty(d.GetValue<string>("DistNumber"))).ToList();
            if (details.Count > 0) Row.SubLines = new SubBusinessItemContainers(details);
            else if (Row.SubLines.All(r => string.IsNullOrEmpty(r.GetValue<string>("DistNumber")))) Row.SubLines = new SubBusinessItemContainers();
            return Row;
        }
    }
}
