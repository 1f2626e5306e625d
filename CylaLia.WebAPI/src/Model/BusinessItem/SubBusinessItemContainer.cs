using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using CylaLia.Base;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// One line: its values, sub lines (batches, serials, storage), bin allocations and user fields; enumerable over its values (initializer form).
    [JsonObject]
    public partial class SubBusinessItemContainer : System.Collections.IEnumerable, IEnumerable<SubBusinessItemContainer>
    {
        public string Name { get; set; }
        public string Id { get; set; }

        public SubBusinessItemContainer() { }

        /// A line of a transaction's screen.
        public SubBusinessItemContainer(CylaLia.Tools.Documents.TransactionWMS transaction)
        {
            Transaction = transaction;
        }

        [JsonIgnore]
        public CylaLia.Tools.Documents.TransactionWMS Transaction { get; }
        public BusinessProperties Properties { get; set; } = new BusinessProperties();
        public SubBusinessItemContainers SubLines { get; set; } = new SubBusinessItemContainers();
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

        /// The value converted to type (invariant culture).
        public void SetValue(string name, object value, Type type) =>
            SetValue(name, typeof(BusinessProperty).GetMethod(nameof(BusinessProperty.Convert)).MakeGenericMethod(type).Invoke(null, new[] { value }));

        /// The row's value of the same name, converted to type.
        public void SetValue(string name, SimpleBusinessItem row, Type type) => SetValue(name, (object)row.Header[name], type);
        public void AddUserMember(string name, object value) => UserFields.SetValue(name, value);
        public bool HasUserField(string name) => UserFields.ContainsKey(name);

        public bool Exists(string name) => Properties.ContainsKey(name);

        public void Add(string name, object value) => Properties.Add(new BusinessProperty(name, value));

        public System.Collections.IEnumerator GetEnumerator() => Properties.GetEnumerator();

        /// The line taken as a collection: its sub lines (e.g. the serials of a "SerialDetails" value).
        IEnumerator<SubBusinessItemContainer> IEnumerable<SubBusinessItemContainer>.GetEnumerator() => SubLines.GetEnumerator();

        /// A line given as its values (one property per entry).
        public static implicit operator SubBusinessItemContainer(System.Collections.Generic.Dictionary<string, object> values)
        {
            if (values == null) return null;
            var line = new SubBusinessItemContainer();
            foreach (var pair in values) line.Add(pair.Key, pair.Value);
            return line;
        }

        [JsonIgnore] public string DistNumber { get => GetValue<string>("DistNumber"); set => this["DistNumber"] = value; }
        [JsonIgnore] public string NewRow { get => GetValue<string>("NewRow"); set => this["NewRow"] = value; }
        [JsonIgnore] public string IsRow { get => GetValue<string>("IsRow"); set => this["IsRow"] = value; }
        [JsonIgnore] public string ItemType { get => GetValue<string>("ItemType"); set => this["ItemType"] = value; }
        [JsonIgnore] public string ContainerID { get => GetValue<string>("ContainerID"); set => this["ContainerID"] = value; }
        [JsonIgnore] public int BinAbs { get => GetValue<int>("BinAbs"); set => this["BinAbs"] = value; }
        [JsonIgnore] public bool Highlighted { get => GetValue<bool>("Highlighted"); set => this["Highlighted"] = value; }

        /// A container when the line is a storage unit line (ItemType SU) or has no ItemCode, else an item line.
        [JsonIgnore] public SBOType Type => GetValue("ItemType", "IT") == "SU" || string.IsNullOrEmpty(GetValue<string>("ItemCode")) ? SBOType.Container : SBOType.SubItem;

        /// The kinds of the container (e.g. "BinToBin" for a bin move).
        [JsonIgnore] public List<string> Types { get; } = new List<string>();

        /// The quantity still to pick: OpenQty (else Quantity) less PickedQty (else SelectedQty), not below 0.
        public double GetRemainingQuantity()
        {
            double total = Exists("OpenQty") ? GetValue<double>("OpenQty") : GetValue<double>("Quantity");
            double done = Exists("PickedQty") ? GetValue<double>("PickedQty") : GetValue<double>("SelectedQty");
            return Math.Max(0, total - done);
        }

        /// DisplayQty ("done/target") with quantity taken off its done part, e.g. "7/10" less 2 gives "5/10".
        public string GetRemainingDisplayQuantity(double quantity)
        {
            var parts = Convert.ToString(this["DisplayQty"] ?? "").Split('/');
            double.TryParse(parts[0], out double done);
            return parts.Length > 1 ? (done - quantity) + "/" + parts[1] : (done - quantity).ToString();
        }

        /// A deep copy of the line.
        public object Clone() => Force.DeepCloner.DeepClonerExtensions.DeepClone(this);

        /// The line's sub lines (SubLines).
        [JsonIgnore]
        public SubBusinessItemContainers SubBusinessItemContainerLines => SubLines;

        /// Whether the line's item is managed in batches (ManageType B or BN).
        [JsonIgnore]
        public bool AreBatchesManaged => GetValue("ManageType", "") == "B" || GetValue("ManageType", "") == "BN";

        /// The line's batches (its sub lines).
        [JsonIgnore]
        public SubBusinessItemContainers Batches => SubLines;

        /// What the line took from its base document line.
        [JsonIgnore]
        public BaseDocumentLine baseDocumentLines => new BaseDocumentLine(this);

        public class BaseDocumentLine
        {
            private readonly SubBusinessItemContainer line;

            public BaseDocumentLine(SubBusinessItemContainer line) => this.line = line;

            /// The base document's units per unit of measure (NumPerMsr), 1 when the line has none.
            public double UnitsOfMeasurment => line.GetValue("NumPerMsr", 1d);
        }

        /// The lines the line's Container value (a line) holds.
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemContainer Container
        {
            get => BusinessItemContainer.Of(Properties, "Container");
            set => BusinessItemContainer.Keep(Properties, "Container", value);
        }

        public void Set(string name, object value) => SetValue(name, value);

        /// A deep copy of the line.
        public T Clone<T>() where T : SubBusinessItemContainer => (T)Clone();

        /// The line as a storage unit content row of the given quantity: its values with Quantity 0, OpenQuantity and OnHandQty the
        /// quantity, BinAbs its bin, and its Container holding a copy of it as the one line.
        public SimpleBusinessItem ToSUCode(decimal quantity)
        {
            var row = new SimpleBusinessItem { Header = new BusinessProperties(Properties.Where(p => !string.Equals(p.Name, "Container", StringComparison.InvariantCultureIgnoreCase))) };
            row.Header.SetValue("BinAbs", GetValue<int>("BinAbsEntry", GetValue<int>("BinAbs")));
            row.Header.SetValue("Quantity", 0.0);
            row.Header.SetValue("OpenQuantity", (double)quantity);
            row.Header.SetValue("OnHandQty", (double)quantity);
            row.Header.SetValue("Location", GetValue<string>("BinCode", GetValue<string>("WhsCode")) ?? "");
            var line = new SubBusinessItemContainer { Properties = new BusinessProperties(row.Header.Select(p => new BusinessProperty(p.Name, (object)p.Value))) };
            line["Quantity"] = 0.0;
            var holder = new SubBusinessItemContainer();
            holder.SubLines.Add(line);
            row.Header.SetValue("Container", holder);
            return row;
        }

        /// The reason a storage unit row cannot be returned: the unit is not open; "" when it can.
        public string SU_AlreadyUsedIfNotReturn()
        {
            string status = GetValue<string>("Status", "O");
            return status == "O" ? "" : $"{Localizers.L("ErrLicPlateAlreadyUsed")}: {GetValue<string>("SUCode")} ({status})";
        }
    }
}
