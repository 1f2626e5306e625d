using System.Linq;
using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using Newtonsoft.Json;
using System;
using CylaLia.Base;
using CylaLia.Base.SU;
using System.Globalization;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A document or object as the clients send it: header values, groups of lines, storage units and user fields.
    public partial class BusinessItem : BusinessItemBase, IBusinessItem
    {
        public string WorkflowID { get; set; }
        public List<SubBusinessItem> Childs { get; set; } = new List<SubBusinessItem>();
        public List<LicensePlate> LicensePlates { get; set; } = new List<LicensePlate>();

        public BusinessItem() { }

        /// An empty item that keeps the connection it was made for.
        public BusinessItem(CylaLia.Connection.WMSConnection conn) { ConnectionContext = conn; }

        [JsonIgnore]
        public CylaLia.Connection.WMSConnection ConnectionContext { get; }

        /// An item of an ERP stock transfer: the document's own simple values as header, its lines with an ItemCode as Childs[0] ("Lines").
        public BusinessItem(BO.BusinessObject bo, SAPbobsCOM.StockTransfer document, CylaLia.Connection.WMSConnection conn, string workflowId, object api) : this(conn)
        {
            BusinessObject = bo ?? BusinessObject;
            WorkflowID = workflowId;
            CopySimpleValues(document, Header);
            var lines = new SubBusinessItem { Id = "Lines" };
            for (int i = 0; i < document.Lines.Count; i++)
            {
                document.Lines.SetCurrentLine(i);
                if (string.IsNullOrEmpty(document.Lines.ItemCode)) continue;
                var line = new SubBusinessItemContainer();
                CopySimpleValues(document.Lines, line.Properties);
                lines.Properties.Add(line);
            }
            Childs.Add(lines);
        }

        /// The source's own public properties of simple type (text, number, bool, date, enum) as values of the same names.
        private static void CopySimpleValues(object source, BusinessProperties target)
        {
            foreach (var p in source.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                if (p.CanRead && p.GetIndexParameters().Length == 0 && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string) || p.PropertyType == typeof(System.DateTime)))
                    target.SetValue(p.Name, p.GetValue(source));
        }

        /// Items nested under this item (a unit's lines and related units); left out of JSON when empty.
        public List<BusinessItem> SubElements { get; set; } = new List<BusinessItem>();
        public bool ShouldSerializeSubElements() => SubElements?.Count > 0;

        [JsonIgnore]
        public string Code { get => GetValue<string>("Code"); set => SetValue("Code", value); }

        /// The groups of lines by their Id: the groups of Childs (a view; the lines are the groups' own).
        [JsonIgnore]
        public SubItemCollection SubItems => new SubItemCollection(Childs);

        /// Listeners told that a sub item changed (null = none).
        [JsonIgnore]
        public System.EventHandler OnSubItemModified { get; set; }

        /// The path of a sub item inside item as the listeners get it.
        public static string GetTrackingPath(BusinessItem item, string path) => (item?.WorkflowID ?? "BusinessItem") + "." + path;

        /// A copy with lists of its own holding the source's entries.
        public BusinessItem(BusinessItem source)
        {
            Header = new BusinessProperties(source.Header);
            UserFields = new BusinessProperties(source.UserFields);
            Childs = new List<SubBusinessItem>(source.Childs);
            LicensePlates = new List<LicensePlate>(source.LicensePlates);
            WorkflowID = source.WorkflowID;
            BusinessObject = source.BusinessObject;
        }

        /// The definition the item was made from; it travels with the item to the client and back.
        public BO.BusinessObject BusinessObject { get; set; } = new BO.BusinessObject();

        /// An item of the object's definition: its header properties with their default values, its groups of lines empty.
        public BusinessItem(BO.BusinessObject bo)
        {
            BusinessObject = bo;
            WorkflowID = bo.WorkflowID;
            foreach (var p in bo.Header) Header.Add(new BusinessProperty { Name = p.Name, Value = p.DefaultValue, DataType = p.DataType, Required = p.Required });
            foreach (var c in bo.Childs) Childs.Add(new SubBusinessItem { Id = c.Id, Name = c.Name });
        }

        [JsonIgnore]
        public BusinessProperties Properties => Header;

        /// The item as the answer of a request.
        public System.Net.Http.HttpResponseMessage GetResponse(System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) => CylaLia.WebAPI.Tools.ResponseTools.GetResponse(this, status);

        /// The document's DocEntry (0 when not set).
        [JsonIgnore]
        public int DocEntry => GetValue<int>("DocEntry", 0);

        /// The base document's key (the BaseDocEntry header value, 0 when not set).
        [JsonIgnore]
        public int BaseDocumentId => GetValue<int>("BaseDocEntry", 0);

        /// Extra properties for the client, sent in the response header "EXP" (e.g. "RO" = the read-only field).
        [JsonIgnore]
        public System.Collections.Generic.Dictionary<string, string> EXP { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        /// The EXP header value: the properties as JSON.
        public static class EXPConversion
        {
            public static string Serialize(System.Collections.Generic.Dictionary<string, string> exp) => JsonConvert.SerializeObject(exp ?? new System.Collections.Generic.Dictionary<string, string>());
        }

        /// The document lines (the first group of Childs; a detached empty list when there is none).
        [JsonIgnore]
        public List<SubBusinessItemContainer> Lines => Childs.Count > 0 ? Childs[0].Properties : new List<SubBusinessItemContainer>();

        [JsonIgnore]
        public List<SubBusinessItemContainer> LinesOfBusinessType => Lines;

        [JsonIgnore]
        public List<SubBusinessItemContainer> Rows => Lines;

        /// Throws when a required value (of the header, the lines or the storage units) is empty.
        public void ValidateData()
        {
            var missing = Header.Concat(Lines.SelectMany(l => l.Properties)).FirstOrDefault(p => p.Required && string.IsNullOrEmpty(System.Convert.ToString((object)p.Value)));
            if (missing != null) throw new System.Exception(missing.Name + " is required");
            LicensePlates.ForEach(lp => lp.ValidateData());
        }

        /// The transaction the item belongs to (its TransactionWMS value, number or name).
        public CylaLia.Tools.Documents.TransactionWMS GetTransactionWMS() => GetValue<CylaLia.Tools.Documents.TransactionWMS>("TransactionWMS");

        /// The quantity of the batch already on the item's lines (their sub-lines) of that item.
        public double GetSelectedBatchQty(string itemCode, string distNumber) =>
            Childs.Count == 0 ? 0 : Childs[0].Properties.Where(l => string.Equals(l.GetValue<string>("ItemCode"), itemCode, System.StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(l => l.SubLines).Where(s => s.GetValue<string>("DistNumber") == distNumber).Sum(s => s.GetValue<double>("Quantity"));

        /// The name of the business object the item is of (its definition's Id).
        [Newtonsoft.Json.JsonIgnore] public string BusinessObjectName => BusinessObject?.Id;

        /// The first item this one depends on (SubElements) that is of the business object name and asks for the action actionType
        /// (its header ActionType, as number); null when there is none.
        public BusinessItem GetDependedObject(string name, string actionType) => SubElements.FirstOrDefault(e =>
            string.Equals(e.BusinessObjectName, name, StringComparison.InvariantCultureIgnoreCase) && e.Header.ContainsKey("ActionType")
            && Convert.ToString(e.Header.GetValueObject("ActionType") is Enum a ? Convert.ToInt32(a) : e.Header.GetValueObject("ActionType")) == actionType);

        /// Saves the unit as a storage unit over the item's connection (else the served request's); an error is given back, with what
        /// was written rolled back.
        public UpdateResult Add(LicensePlate lp)
        {
            var connection = ConnectionContext ?? BOManager.Instance.Connection;
            try
            {
                new SUManager(connection).SaveSU(lp);
                return new UpdateResult { Status = UpdateResult.ActionResult.Success };
            }
            catch (Exception e)
            {
                if (connection.InTransaction) connection.EndTransaction(SAPbobsCOM.BoWfTransOpt.wf_RollBack);
                return new UpdateResult { Status = UpdateResult.ActionResult.Error, MLV1 = new MLV(new SimpleException(e.Message), MLV.MLVType.Errored) };
            }
        }

        /// The WMS instance the item is read and acted on in: the token of its connection.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WMSInstance { get; set; }

        /// The item as JSON.
        public string ToJSON() => JsonConvert.SerializeObject(this);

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
