using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaLia.Base;
using CylaLia.Connection;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The document API's view of a business item (GoodsReceiptPOController.31): its header as Main, its named groups of lines,
    /// and the errors and warnings a check put into its "WMSErrors" and "WMSWarnings" groups;
    /// the store API's view (ReturnPOController.20): the document being built as its Container and the storage unit contents it may take (SUComponents).
    public partial class BusinessItem
    {
        private ContainerLogicsManager logicsManager;

        /// The document being built (header, lines, bin allocations).
        public BusinessItemContainer Container { get; set; }
        public bool ShouldSerializeContainer() => Container != null;

        /// The storage unit contents the document may take, one row a unit's batch/serial in a bin (its lines in Container).
        public List<SimpleBusinessItem> SUComponents { get; set; } = new List<SimpleBusinessItem>();
        public bool ShouldSerializeSUComponents() => SUComponents?.Count > 0;

        /// The storage unit contents sent as JSON keep their Container as a line again.
        [System.Runtime.Serialization.OnDeserialized]
        internal void KeepSUComponentContainers(System.Runtime.Serialization.StreamingContext context)
        {
            foreach (var component in SUComponents ?? new List<SimpleBusinessItem>()) BusinessItemContainer.Of(component.Header, "Container");
        }

        /// The container's change queue; none without a container.
        [JsonIgnore]
        public ContainerLogicsManager LogicsManagerPeekContainer => Container == null ? null : logicsManager ?? (logicsManager = new ContainerLogicsManager());

        /// The branch (BPLId of the item, else the user's first branch where the company has branches, else 0).
        [JsonIgnore]
        public int? BPLId
        {
            get
            {
                if (Header.ContainsKey("BPLId")) return GetValue<int?>("BPLId");
                var conn = ConnectionContext ?? ActivityContext.Current?.Connection;
                if (conn == null) return null;
                return CylaLia.Base.Branches.Branches.BranchEnabled(conn)
                    ? conn.ExecuteScalar<int>("SELECT MIN(\"BPLId\") FROM \"USR6\" WHERE \"UserCode\" = @p0", WMSConnection.Args(conn.UserName)) : 0;
            }
        }

        /// The branch's name ("" without a branch).
        [JsonIgnore]
        public string BPLName
        {
            get
            {
                if (Header.ContainsKey("BPLName")) return GetValue<string>("BPLName");
                int branch = BPLId ?? 0;
                var conn = ConnectionContext ?? ActivityContext.Current?.Connection;
                return branch == 0 || conn == null ? "" : conn.ExecuteScalar<string>("SELECT \"BPLName\" FROM \"OBPL\" WHERE \"BPLId\" = @p0", WMSConnection.Args(branch));
            }
        }

        /// Whether the document's warehouse uses bin locations (its BinActivat); unset before the warehouse is known.
        [JsonIgnore]
        public BinSetting? BinEnabled => Container != null && Container.Header.ContainsKey("BinActivat") ? new BinSetting(Container.GetValue<string>("BinActivat") == "Y") : (BinSetting?)null;

        /// The bin chosen for the document (BinAbs, -1 none).
        [JsonIgnore]
        public int? BinAbsNum => Container != null && Container.Header.ContainsKey("BinAbs") ? Container.GetValue<int?>("BinAbs") : null;

        /// The unit of measure of the document's current item and its conversion factor.
        [JsonIgnore]
        public string UomCode => Container?.GetValue<string>("UomCode") ?? GetValue<string>("UomCode");

        [JsonIgnore]
        public double? UomConvFactor => Container?.GetValue<double?>("ConvFactor") ?? GetValue<double?>("ConvFactor");

        /// Recomputes the lines' DisplayQty (open/taken) and the document's total quantity (TotalQuantity).
        public void CalculateBalance()
        {
            if (Container == null) return;
            foreach (var line in Container.SubLines)
                line["DisplayQty"] = line.GetValue<double>("OpenQuantity").ToString(CultureInfo.InvariantCulture) + "/" + line.GetValue<double>("Quantity").ToString(CultureInfo.InvariantCulture);
            Container.Header["TotalQuantity"] = Container.SubLines.Sum(l => l.GetValue<double>("Quantity"));
        }


        public const string ErrorsGroup = "WMSErrors", WarningsGroup = "WMSWarnings";

        /// A business item with a copy of the group's values as its header.
        public BusinessItem(BusinessItemGroup group) : this()
        {
            Header = new BusinessProperties(group.Properties.Select(p => new BusinessProperty(p.Name, (object)p.Value)));
        }

        /// The header; it exists when it has values.
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemGroup Main => new BusinessItemGroup(Header, this, Header.Count > 0 ? ExistsEnum.EXISTS : ExistsEnum.NOT_EXISTS);

        /// The lines of the groups with that Id, each as a group sharing the line's values.
        public IEnumerable<BusinessItemGroup> SubBusinessItemContainers(string name) =>
            Childs.Where(c => string.Equals(c.Id, name, StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(c => c.Properties).Select(l => new BusinessItemGroup(l.Properties, this)).ToList();

        /// Adds a message line to the group (created when missing).
        public void AddMessage(string group, string message, int wmsLineNum = -1)
        {
            var sub = Childs.FirstOrDefault(c => string.Equals(c.Id, group, StringComparison.InvariantCultureIgnoreCase));
            if (sub == null) Childs.Add(sub = new SubBusinessItem { Id = group });
            var line = new SubBusinessItemContainer();
            line["Message"] = message;
            if (wmsLineNum >= 0) line["WMSLineNum"] = wmsLineNum;
            sub.Properties.Add(line);
        }

        /// True when the item holds errors.
        public bool CheckErrors() => SubBusinessItemContainers(ErrorsGroup).Any();

        /// True when the item holds warnings.
        public bool CheckWarnings() => SubBusinessItemContainers(WarningsGroup).Any();

        /// Throws the item's error messages, one a line, when it holds errors.
        public void CheckForErrorsThrow()
        {
            if (CheckErrors())
                throw new InvalidOperationException(string.Join(Environment.NewLine, SubBusinessItemContainers(ErrorsGroup).Select(e => Convert.ToString(e["Message"]))));
        }
    }
}
