using System;
using System.Collections.Generic;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.BusinessObjects;
using SAPbobsCOM;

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
        public List<SimpleBusinessItem> ExecuteList(string sql, out int totalRows, out int totalPages, int startRow, int pageSize)
        {
            var all = ExecuteList(sql, out int count);
            totalRows = count;
            totalPages = pageSize > 0 ? (count + pageSize - 1) / pageSize : 1;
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
    }
}
