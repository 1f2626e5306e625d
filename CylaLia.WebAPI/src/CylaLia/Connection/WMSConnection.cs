using System;
using System.Collections.Generic;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.BusinessObjects;
using SAPbobsCOM;
using System.Linq;
using CylaLia.Base.RuleManagers.Groups;
using CylaLia.Connection.Queries;

namespace CylaLia.Connection
{
    /// One user's session with an ERP company: the DI API company, SQL on its database, transactions and who is logged in.
    public partial class WMSConnection
    {
        private readonly object sync = new object();
        private bool? pfInstalled, serializationInstalled;

        /// Opens (when connect is true) the company database on the server with the ERP user.
        public WMSConnection(WMSBaseInfo baseInfo, string userName, string password, string serverName, string databaseName, string token, bool connect)
        {
            BaseInfo = baseInfo;
            UserName = userName;
            Password = password;
            ServerName = serverName;
            DatabaseName = databaseName;
            Token = token;
            Company = new CylaLia.BaseLayer.DI.Company
            {
                Server = serverName,
                CompanyDB = databaseName,
                UserName = userName,
                Password = password,
                DbServerType = (BoDataServerTypes)WMSConfiguration.Manager.DbServerType
            };
            if (connect) Connect();
        }

        public WMSBaseInfo BaseInfo { get; }
        public CylaLia.BaseLayer.DI.Company Company { get; }
        public string Token { get; set; }
        public string ServerName { get; }
        public string DatabaseName { get; }
        public string UserName { get; }
        public string Password { get; }
        public string WMSUserName { get; set; }
        public DateTime LastUsed { get; set; } = DateTime.Now;
        public int ConnectResult { get; private set; }

        public bool Connected => Company.Connected;
        public bool IsHana => Company.DbServerType == BoDataServerTypes.dst_HANADB;
        public bool InTransaction => Company.InTransaction;

        /// ProcessForce (manufacturing add-on) is installed when its user tables are registered in the company.
        public bool IsPFInstalled => pfInstalled ?? (pfInstalled = UserTableExists("CT_PF_OMOR")).Value;
        public bool IsSerializationInstalled => serializationInstalled ?? (serializationInstalled = UserTableExists("CT_SR_OSDO")).Value;
        /// The manufacturing add-on's table of production order operations.
        public string MOR5TableName => "@CT_PF_MOR5";

        /// The ProcessForce company object (the manufacturing add-on's API) when the add-on is installed, else null.
        public object PFCompany => IsPFInstalled ? pfCompany ?? (pfCompany = new CylaLia.ProcessForce.API.ProcessForceCompany(this)) : null;
        private object pfCompany;

        /// Batches are picked by revision (the manufacturing add-on with custom configuration "RevisionBasedPicking" on).
        public bool IsRevisionBasedPicking() => IsPFInstalled && CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(this).ReadBoolValue("RevisionBasedPicking");

        /// The version of the WMS objects (tables, views) this build expects in the company database.
        public const string WMSDbVersion = "1";

        /// Whether the company database holds the WMS objects of the current version (row WMSDbVersion of @CT_WMS_OCCT).
        public bool IfCurrentDbWMSVer()
        {
            try
            {
                return ExecuteScalar<string>("SELECT \"U_Value\" FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = @p0", Args("WMSDbVersion")) == WMSDbVersion;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// The connection itself (callers that take "the default ERP connection").
        public WMSConnection DefaultSAPConnection => this;

        /// The company database and its DI connection are the connection itself.
        public WMSConnection SBODataBase => this;
        public WMSConnection Connection => this;
        public WMSConnection Database => this;
        public WMSConnection WMSCompany => this;
        public SAPDBServerType ServerType => IsHana ? SAPDBServerType.dst_HANADB : SAPDBServerType.dst_POSTGRESQL;
        public WMSConnection SboConnection => this;
        public WMSConnection DiServerConnection => this;

        /// The database server's current date and time.
        public DateTime GetDBDateTime() => ExecuteScalar<DateTime>("SELECT CURRENT_TIMESTAMP FROM \"DUMMY\"");

        /// The unit of measure whose barcode this is (OBCD).
        public string GetItemUomCodeFromBarCode(string barcode) =>
            ExecuteScalar<string>("SELECT T1.\"UomCode\" FROM \"OBCD\" T0 INNER JOIN \"OUOM\" T1 ON T1.\"UomEntry\" = T0.\"UomEntry\" WHERE T0.\"BcdCode\" = @p0", Args(barcode));

        /// The DocEntry of the storage unit with that code (0 when there is none).
        public int GetSUDocEntry(string suCode) => ExecuteScalar<int>("SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0", Args(suCode));

        public bool SSCCCodeExist(string sscc) => CylaLia.Base.Extensions.SU.SUExtensions.SSCCCodeExist(this, sscc);

        /// The manufacturing add-on's quality-test documents for a posted document; the add-on (stubs/ProcessForce) makes none.
        public void PFGenerateQCTestDocuments(string objectType, int docEntry)
        {
        }

        public bool Connect()
        {
            ConnectResult = Company.Connect();
            InitErrorMessage = ConnectResult == 0 ? "" : Company.GetLastErrorDescription();
            return ConnectResult == 0;
        }

        /// Why the company database could not be opened ("" when it was).
        public string InitErrorMessage { get; private set; } = "";

        public void Disconnect()
        {
            if (Company.Connected) Company.Disconnect();
        }

        public void StartTransaction() => Company.StartTransaction();

        public void EndTransaction(BoWfTransOpt option) => Company.EndTransaction(option);

        public void EndTransaction(CylaLia.BaseLayer.DI.BoWfTransOpt option) => Company.EndTransaction(option);

        /// Checks the connection's ERP user and password against the company's users.
        public AuthenticateUserResultsEnum GetAuthenticateUserResults() => Company.AuthenticateUser(UserName, Password);

        /// The table hint for reads without locks: MSSQL only.
        public string GetWithNoLock() => IsHana ? "" : " WITH (NOLOCK) ";

        public Recordset GetRecordset() => (Recordset)Company.GetBusinessObject(BoObjectTypes.BoRecordset);

        /// Runs the SQL and returns its recordset (also for statements without rows).
        public Recordset ExecuteQuery(string sql)
        {
            lock (sync)
            {
                LastUsed = DateTime.Now;
                var rs = GetRecordset();
                rs.DoQuery(sql);
                return rs;
            }
        }

        /// Runs the SQL with its values as parameters (@name in the SQL, the value under name).
        public Recordset ExecuteQuery(string sql, IDictionary<string, object> parameters)
        {
            lock (sync)
            {
                LastUsed = DateTime.Now;
                var rs = GetRecordset();
                rs.DoQuery(sql, parameters);
                return rs;
            }
        }

        public T ExecuteQuery<T>(string sql) => ExecuteScalar<T>(sql);

        public void ExecuteNonquery(string sql) => ExecuteQuery(sql);
        public void ExecuteNonQuery(string sql) => ExecuteNonquery(sql);

        public void ExecuteNonquery(string sql, IDictionary<string, object> parameters) => ExecuteQuery(sql, parameters);

        /// The first column of the first row, converted to T; default(T) when there is no row.
        public T ExecuteScalar<T>(string sql) => Scalar<T>(ExecuteQuery(sql));

        public T ExecuteScalar<T>(string sql, IDictionary<string, object> parameters) => Scalar<T>(ExecuteQuery(sql, parameters));

        /// Parameters @p0, @p1, ... of the values in order.
        public static Dictionary<string, object> Args(params object[] values)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++) args["p" + i] = values[i];
            return args;
        }

        private static T Scalar<T>(Recordset rs) => rs.EoF ? default(T) : BusinessProperty.Convert<T>((object)rs.Fields.Item(0).Value);

        public T ExecuteSqlForObject<T>(string sql) => ExecuteScalar<T>(sql);

        /// The first row as one item (empty when there is no row).
        public SimpleBusinessItem ExecuteMultiFieldQuery(string sql)
        {
            var rs = ExecuteQuery(sql);
            return rs.EoF ? new SimpleBusinessItem() : ReadRow(rs);
        }

        public SimpleBusinessItem ExecuteMultiFieldQuery(string sql, IDictionary<string, object> parameters)
        {
            var rs = ExecuteQuery(sql, parameters);
            return rs.EoF ? new SimpleBusinessItem() : ReadRow(rs);
        }

        public List<SimpleBusinessItem> ExecuteList(string sql) => ExecuteList(sql, out int count);

        public List<SimpleBusinessItem> ExecuteList(string sql, out int count) => ReadList(ExecuteQuery(sql), out count);

        public List<SimpleBusinessItem> ExecuteList(string sql, IDictionary<string, object> parameters, out int count) => ReadList(ExecuteQuery(sql, parameters), out count);

        private static List<SimpleBusinessItem> ReadList(Recordset rs, out int count)
        {
            var list = new List<SimpleBusinessItem>();
            for (; !rs.EoF; rs.MoveNext()) list.Add(ReadRow(rs));
            count = list.Count;
            return list;
        }

        /// One page of the rows: skip startRow rows, then at most pageSize rows (all when pageSize is 0); gives the row count and page count of the whole result.
        public List<SimpleBusinessItem> ExecuteList(string sql, out int totalRows, out int totalPages, int startRow, int pageSize) =>
            Page(ExecuteList(sql), out totalRows, out totalPages, startRow, pageSize);

        /// The same page of rows already read.
        public static List<SimpleBusinessItem> Page(List<SimpleBusinessItem> all, out int totalRows, out int totalPages, int startRow, int pageSize)
        {
            totalRows = all.Count;
            totalPages = pageSize > 0 ? (all.Count + pageSize - 1) / pageSize : 1;
            if (startRow < 0) startRow = 0;
            if (startRow >= all.Count) return new List<SimpleBusinessItem>();
            return all.GetRange(startRow, pageSize > 0 ? Math.Min(pageSize, all.Count - startRow) : all.Count - startRow);
        }

        public bool TestExecuteQuery(string sql, out string error)
        {
            try
            {
                ExecuteQuery(sql);
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private bool UserTableExists(string tableName)
        {
            try
            {
                return ExecuteScalar<int>("SELECT COUNT(*) FROM \"OUTB\" WHERE \"TableName\" = @p0", Args(tableName)) > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static SimpleBusinessItem ReadRow(Recordset rs)
        {
            var row = new SimpleBusinessItem();
            for (int i = 0; i < rs.Fields.Count; i++)
            {
                var field = rs.Fields.Item(i);
                object value = field.Value;
                row.Header.Add(new BusinessProperty { Name = field.Name, Value = value is DBNull ? null : value, DataType = DataTypeOf(value) });
            }
            return row;
        }

        private static PropertyDataType DataTypeOf(object value)
        {
            switch (Type.GetTypeCode(value?.GetType()))
            {
                case TypeCode.Int16: case TypeCode.Int32: return PropertyDataType.Integer;
                case TypeCode.Int64: return PropertyDataType.pdtLong;
                case TypeCode.Decimal: case TypeCode.Double: case TypeCode.Single: return PropertyDataType.Double;
                case TypeCode.DateTime: return PropertyDataType.Date;
                case TypeCode.Boolean: return PropertyDataType.Boolean;
                default: return PropertyDataType.String;
            }
        }

        /// The tables of the objects read by name.
        private static readonly Dictionary<string, string> ObjectTables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "SU", "@CT_WMS_OSTU" }
        };

        /// The first object of that kind (SU: storage unit) the rules match, its row as the header; an empty header (Main.Exists NOT_EXISTS) when none does.
        public BusinessItem GetObjectsBy(string objectName, RuleGroupManager rules)
        {
            if (!ObjectTables.TryGetValue(objectName ?? "", out var table)) throw new ArgumentException("Unknown object " + objectName, nameof(objectName));
            var parameters = new Dictionary<string, object>();
            string where = rules.ToSql(parameters);
            var row = ExecuteMultiFieldQuery("SELECT * FROM \"" + table + "\"" + where + " ORDER BY \"DocEntry\"", parameters);
            return new BusinessItem { Header = row.Header };
        }

        /// The document lines tables of the object types a step deletes lines of.
        private static readonly Dictionary<int, string> LineTables = new Dictionary<int, string>
        {
            { 18, "PCH1" }, { 19, "RPC1" }, { 20, "PDN1" }, { 21, "RPD1" }, { 22, "POR1" }, { 112, "DRF1" }
        };

        public LicensePlateQuery DILicensePlates() => new LicensePlateQuery(this);
        public BatchQuery DIBatches() => new BatchQuery(this);
        public SerialNumberQuery DISerialNumbers() => new SerialNumberQuery(this);
        public LocationQuery Locations() => new LocationQuery(this);
        public ItemQuery Item(string itemCode) => new ItemQuery(this, itemCode);

        /// The quantity of the item still open on the vendor's open purchase orders.
        public double OpenPurchaseOrderItemQuantity(string cardCode, string itemCode) =>
            ExecuteScalar<double>("SELECT COALESCE(SUM(L.\"OpenQty\"), 0) FROM \"POR1\" L INNER JOIN \"OPOR\" H ON H.\"DocEntry\" = L.\"DocEntry\" " +
                "WHERE H.\"CardCode\" = @p0 AND L.\"ItemCode\" = @p1 AND L.\"LineStatus\" = 'O' AND H.\"DocStatus\" = 'O'", Args(cardCode ?? "", itemCode ?? ""));

        /// Deletes a stored line of a document of that object type; a document not stored yet (DocEntry 0) has none.
        public void DeleteLine(int docType, int docEntry, int lineId)
        {
            if (docEntry <= 0) return;
            if (!LineTables.TryGetValue(docType, out var table)) throw new ArgumentException("No lines table for object type " + docType, nameof(docType));
            ExecuteNonquery("DELETE FROM \"" + table + "\" WHERE \"DocEntry\" = @p0 AND \"LineNum\" = @p1", Args(docEntry, lineId));
        }

        /// Whether any warehouse uses bin locations.
        public bool UseBinLocations() => ExecuteScalar<int>("SELECT COUNT(*) FROM \"OWHS\" WHERE \"BinActivat\" = 'Y'") > 0;

        /// The units of measure of the item's group: UomLineEntry the unit, BaseUomLine the group's base unit.
        public List<SubBusinessItemContainer> UnitOfMeasurementsForItem(string itemCode) =>
            ExecuteList("SELECT U.\"UomEntry\" AS \"UomLineEntry\", G.\"BaseUom\" AS \"BaseUomLine\", U.\"AltQty\", U.\"BaseQty\", M.\"UomCode\" " +
                "FROM \"OITM\" I INNER JOIN \"UGP1\" U ON U.\"UgpEntry\" = I.\"UgpEntry\" INNER JOIN \"OUGP\" G ON G.\"UgpEntry\" = U.\"UgpEntry\" " +
                "LEFT JOIN \"OUOM\" M ON M.\"UomEntry\" = U.\"UomEntry\" WHERE I.\"ItemCode\" = @p0 ORDER BY U.\"LineNum\"", Args(itemCode ?? ""), out int _)
                .Select(r => new SubBusinessItemContainer { Properties = r.Header }).ToList();

        /// The bin of that AbsEntry in the warehouse; null when the warehouse has no such bin.
        public SubBusinessItemContainer GetBinByLocationInWarehouse(int binAbs, string whsCode) =>
            Locations().WithFilter(q => q.ByBin(binAbs)).ByWarehouse(whsCode).FindBusinessItem();

        /// Whether the batch or serial of the item has stock in the bin (in the warehouses without bins, BinAbs 0).
        public bool HasQuantityForItemBinCombination(string itemCode, string distNumber, int binAbs) =>
            DISerialNumbers().ByItemCode(itemCode).ByDistNumber(distNumber).ByBin(binAbs).FindBusinessItem() != null
            || DIBatches().ByItemCode(itemCode).ByDistNumber(distNumber).ByBin(binAbs).FindBusinessItem() != null;
    }
}
