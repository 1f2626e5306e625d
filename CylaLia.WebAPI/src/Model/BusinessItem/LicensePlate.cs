using System;
using System.Linq;
using Force.DeepCloner;
using Newtonsoft.Json;
using CylaLia.Configuration;
using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A storage unit (licence plate): a BusinessItem whose lines are its content and whose LicensePlates are the units inside it.
    /// The named properties read and write the header values of the same name.
    public partial class LicensePlate : BusinessItem
    {
        public LicensePlate()
        {
        }

        /// A unit with the values, lines, units and user fields of source (shared, not copied).
        public LicensePlate(BusinessItem source)
        {
            Header = source.Header;
            UserFields = source.UserFields;
            WorkflowID = source.WorkflowID;
            Childs = source.Childs;
            LicensePlates = source.LicensePlates;
        }

        [JsonIgnore] public string SUCode { get => GetValue<string>(nameof(SUCode)); set => SetValue(nameof(SUCode), value); }
        [JsonIgnore] public string WhsCode { get => GetValue<string>(nameof(WhsCode)); set => SetValue(nameof(WhsCode), value); }
        [JsonIgnore] public int BinAbs { get => GetValue<int>(nameof(BinAbs)); set => SetValue(nameof(BinAbs), value); }
        [JsonIgnore] public string BinCode { get => GetValue<string>(nameof(BinCode)); set => SetValue(nameof(BinCode), value); }
        [JsonIgnore] public string CardCode { get => GetValue<string>(nameof(CardCode)); set => SetValue(nameof(CardCode), value); }
        [JsonIgnore] public string ToWhsCode { get => GetValue<string>(nameof(ToWhsCode)); set => SetValue(nameof(ToWhsCode), value); }
        [JsonIgnore] public int ToBinAbs { get => GetValue<int>(nameof(ToBinAbs)); set => SetValue(nameof(ToBinAbs), value); }
        [JsonIgnore] public string ToBinCode { get => GetValue<string>(nameof(ToBinCode)); set => SetValue(nameof(ToBinCode), value); }
        [JsonIgnore] public double QuantityBaseUnits { get => GetValue<double>(nameof(QuantityBaseUnits)); set => SetValue(nameof(QuantityBaseUnits), value); }
        [JsonIgnore] public bool EnableArea { get => GetValue<bool>(nameof(EnableArea)); set => SetValue(nameof(EnableArea), value); }
        [JsonIgnore] public bool NewSU { get => GetValue<bool>(nameof(NewSU)); set => SetValue(nameof(NewSU), value); }
        [JsonIgnore] public string SSCC { get => GetValue<string>(nameof(SSCC)); set => SetValue(nameof(SSCC), value); }
        [JsonIgnore] public string NewRow { get => GetValue<string>(nameof(NewRow)); set => SetValue(nameof(NewRow), value); }
        [JsonIgnore] public string IsRow { get => GetValue<string>(nameof(IsRow)); set => SetValue(nameof(IsRow), value); }
        /// The unit's code (header SUCode), as a scanned SU code is compared with.
        [JsonIgnore] public string LicensePlateNumber { get => GetValue(nameof(SUCode), ""); set => SetValue(nameof(SUCode), value); }
        [JsonIgnore] public string LicensePlateCode { get => LicensePlateNumber; set => LicensePlateNumber = value; }
        [JsonIgnore] public bool Save { get => GetValue<bool>(nameof(Save)); set => SetValue(nameof(Save), value); }
        [JsonIgnore] public double Height { get => GetValue<double>(nameof(Height)); set => SetValue(nameof(Height), value); }
        [JsonIgnore] public double Weight { get => GetValue<double>(nameof(Weight)); set => SetValue(nameof(Weight), value); }

        /// A storage unit, or a bare SSCC when the plate has an SSCC but no SUCode.
        [JsonIgnore] public SBIType Type => string.IsNullOrEmpty(SUCode) && !string.IsNullOrEmpty(SSCC) ? SBIType.SSCC : SBIType.LicensePlate;

        /// The other codes or labels attached to the plate (null when none).
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<string> Attachments { get; set; }

        /// The unit's containers (e.g. a "BinToBin" move added to it).
        [JsonIgnore] public SubBusinessItemContainers AllContainers { get; } = new SubBusinessItemContainers();

        /// A unit made of a selected row: the row's values as its header (IsMain true unless the row has it), the row its one content line.
        public static explicit operator LicensePlate(SubBusinessItemContainer row)
        {
            if (row == null) return null;
            var su = new LicensePlate();
            foreach (var p in row.Properties) su.SetValue(p.Name, (object)p.Value);
            if (!su.Header.ContainsKey("IsMain")) su["IsMain"] = true;
            su.Childs.Add(new SubBusinessItem { Id = "Content" });
            su.Childs[0].Properties.Add(row);
            return su;
        }

        /// Whether the unit (in warehouse whsCode, when given) holds some of the item; withSubSUs: or a unit inside it does.
        public bool IsItemInSU(string itemCode, string whsCode, bool withSubSUs = false) =>
            (string.IsNullOrEmpty(whsCode) || string.Equals(WhsCode, whsCode, StringComparison.InvariantCultureIgnoreCase))
            && Childs.Count > 0 && Childs[0].Properties.Any(l => l.GetValue("ItemType", "IT") == "IT" && l.GetValue<double>("Quantity") > 0
                && string.Equals(l.GetValue<string>("ItemCode"), itemCode, StringComparison.InvariantCultureIgnoreCase))
            || withSubSUs && LicensePlates.Any(s => s.IsItemInSU(itemCode, whsCode, true));

        /// A deep copy of the unit.
        public LicensePlate Clone() => this.DeepClone();

        /// A unit of a storage unit header item (its values shared): its code is the item's UnitNum when it has no SUCode.
        public LicensePlate(BusinessItem source, IConfigurationService configurationService) : this(source)
        {
            ConfigurationService = configurationService;
            if (string.IsNullOrEmpty(SUCode) && !string.IsNullOrEmpty(source.GetValue<string>("UnitNum"))) SUCode = source.GetValue<string>("UnitNum");
        }

        [JsonIgnore] public IConfigurationService ConfigurationService { get; }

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
