// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the company, i.e. a connection to the company database.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Npgsql;

namespace SAPbobsCOM
{
    /// <summary>
    /// Stands in for the DI API's company with a single PostgreSQL connection: Connect opens the
    /// company database directly and checks the user against OUSR, where the DI API signs in
    /// through the license or landscape server, so SLDServer, LicenseServer, UseTrusted and
    /// language are never read by Connect.
    /// </summary>
    public class Company : IDisposable
    {
        public string Server { get; set; } = "";
        public string CompanyDB { get; set; } = "";
        public string DbUserName { get; set; } = "";
        public string DbPassword { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string SLDServer { get; set; } = "";
        public string LicenseServer { get; set; } = "";
        public bool UseTrusted { get; set; }
        public BoDataServerTypes DbServerType { get; set; }
        public BoSuppLangs language { get; set; } = BoSuppLangs.ln_English;
        public string AddonIdentifier { get; set; } = "";
        public string CompanyName { get; private set; } = "";
        public int UserSignature { get; private set; }

        internal NpgsqlConnection Db;
        internal NpgsqlTransaction Tx;
        private int errorCode;
        private string errorText = "";
        internal string NewKey = "";
        internal string NewType = "";

        public bool Connected => Db != null && Db.State == System.Data.ConnectionState.Open;

        public bool InTransaction => Tx != null;

        private string ConnectionString(string database)
        {
            var parts = (Server ?? "").Split(':');
            // Without a database account the standard PGUSER/PGPASSWORD (or .pgpass) give it, as the landscape server does for the DI API.
            var b = new NpgsqlConnectionStringBuilder { Host = parts[0], Database = database, Pooling = false };
            if (!string.IsNullOrEmpty(DbUserName))
                b.Username = DbUserName;
            if (!string.IsNullOrEmpty(DbPassword))
                b.Password = DbPassword;
            if (parts.Length > 1 && int.TryParse(parts[1], out int port))
                b.Port = port;
            return b.ConnectionString;
        }

        /// <summary>Opens the company database and signs the user in; 0 on success.</summary>
        public int Connect()
        {
            Disconnect();
            try
            {
                Db = new NpgsqlConnection(ConnectionString(CompanyDB));
                Db.Open();
            }
            catch (Exception e)
            {
                Db = null;
                return SetError(-4008, "Failed to connect to the company database: " + e.Message);
            }
            try
            {
                var adm = Store.Read(this, @"SELECT ""CompnyName"" FROM ""OADM""").FirstOrDefault();
                if (adm == null)
                    throw new Exception("OADM is empty");
                CompanyName = adm["CompnyName"] as string ?? "";
                var user = Store.Read(this, @"SELECT ""USERID"", ""PASSWORD"" FROM ""OUSR"" WHERE ""USER_CODE"" = @u", ("u", UserName)).FirstOrDefault();
                if (user == null || (user["PASSWORD"] as string ?? "") != (Password ?? ""))
                {
                    Disconnect();
                    return SetError(-132, "Error during SBO user authentication");
                }
                UserSignature = Convert.ToInt32(user["USERID"]);
            }
            catch (Exception e)
            {
                Disconnect();
                return SetError(-104, "Not a company database: " + e.Message);
            }
            // Connect replaces whatever server type the caller set with HANA, though the
            // connection is PostgreSQL; in the DI API the caller sets DbServerType before Connect
            // to choose the server type.
            DbServerType = BoDataServerTypes.dst_HANADB;
            return SetError(0, "");
        }

        /// <summary>Checks a user's name and password against the company's users (the company must be connected).</summary>
        public AuthenticateUserResultsEnum AuthenticateUser(string UserName, string Password)
        {
            if (!Connected)
                return AuthenticateUserResultsEnum.aturNotConnectedToCompany;
            var user = Store.Read(this, @"SELECT ""PASSWORD"", ""Locked"" FROM ""OUSR"" WHERE ""USER_CODE"" = @u", ("u", UserName)).FirstOrDefault();
            if (user == null || (user["PASSWORD"] as string ?? "") != (Password ?? ""))
                return AuthenticateUserResultsEnum.aturBadUserOrPassword;
            return Convert.ToString(user["Locked"]) == "Y" ? AuthenticateUserResultsEnum.aturUserHasBeenLocked : AuthenticateUserResultsEnum.aturUsernamePasswordMatch;
        }

        public void Disconnect()
        {
            Tx = null;
            Db?.Dispose();
            Db = null;
        }

        public void Dispose() => Disconnect();

        public int GetLastErrorCode() => errorCode;

        public string GetLastErrorDescription() => errorText;

        public void GetLastError(out int errCode, out string errMsg)
        {
            errCode = errorCode;
            errMsg = errorText;
        }

        internal int SetError(int code, string text)
        {
            errorCode = code;
            errorText = text ?? "";
            return code;
        }

        public string GetNewObjectKey() => NewKey;

        public string GetNewObjectType() => NewType;

        public dynamic GetBusinessObject(BoObjectTypes Object)
        {
            switch (Object)
            {
                case BoObjectTypes.BoRecordset: return new Recordset(this);
                case BoObjectTypes.BoBridge: return new SBObob { Company = this, ObjectType = Object };
                case BoObjectTypes.oItems: return new Items { Company = this, ObjectType = Object };
                case BoObjectTypes.oBusinessPartners: return new BusinessPartners { Company = this, ObjectType = Object };
                case BoObjectTypes.oPickLists: return new PickLists { Company = this, ObjectType = Object };
                case BoObjectTypes.oProductionOrders: return new ProductionOrders { Company = this, ObjectType = Object };
                case BoObjectTypes.oAttachments2: return new Attachments2 { Company = this, ObjectType = Object };
                case BoObjectTypes.oStockTransfer:
                case BoObjectTypes.oInventoryTransferRequest:
                case BoObjectTypes.oStockTransferDraft: return new StockTransfer { Company = this, ObjectType = Object };
            }
            // Object types not handled above and not in Store.DocTables throw a COMException here,
            // while the DI API supplies many more business objects.
            if (!Store.DocTables.ContainsKey((int)Object))
                throw new COMException("Business object not supported by this DI API: " + Object, -5002);
            return new Documents { Company = this, ObjectType = Object };
        }

        public CompanyService GetCompanyService() => new CompanyService(this);

        public void StartTransaction()
        {
            if (!Connected)
                throw new COMException("Not connected to a company", -1101);
            if (Tx != null)
                throw new COMException("A transaction is already open", -5001);
            Tx = Db.BeginTransaction();
        }

        public void EndTransaction(BoWfTransOpt endType)
        {
            if (Tx == null)
                throw new COMException("No open transaction", -5002);
            var tx = Tx;
            Tx = null;
            if (endType == BoWfTransOpt.wf_Commit)
                tx.Commit();
            else
                tx.Rollback();
            tx.Dispose();
        }

        /// <summary>The databases on Server that hold a company (an OADM table): dbName, cmpName, versStr, dbUser, loc.</summary>
        public Recordset GetCompanyList()
        {
            var rows = new System.Collections.Generic.List<object[]>();
            using (var db = new NpgsqlConnection(ConnectionString("postgres")))
            {
                db.Open();
                var names = Store.Read(db, null, @"SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate AND has_database_privilege(datname, 'CONNECT') ORDER BY datname")
                    .Select(r => (string)r["datname"]).ToList();
                foreach (var name in names)
                {
                    try
                    {
                        using (var cdb = new NpgsqlConnection(ConnectionString(name)))
                        {
                            cdb.Open();
                            var adm = Store.Read(cdb, null, @"SELECT ""CompnyName"", ""Version"", ""LawsSet"" FROM ""OADM""").FirstOrDefault();
                            if (adm != null)
                                rows.Add(new object[] { name, adm["CompnyName"], Convert.ToString(adm["Version"]), cdb.UserName, adm["LawsSet"] });
                        }
                    }
                    catch (PostgresException)
                    {
                    }
                }
            }
            return new Recordset(new[] { "dbName", "cmpName", "versStr", "dbUser", "loc" }, rows);
        }

        /// <summary>The database servers the landscape server knows: here the landscape server's own host (its name without scheme, port or path).</summary>
        public Recordset GetRegisteredServersList() =>
            new Recordset(new[] { "Name" }, new[] { new object[] { System.Text.RegularExpressions.Regex.Replace(SLDServer ?? "", @"^\w+://|[:/].*$", "") } });

        internal NpgsqlCommand Command(string sql, params (string Name, object Value)[] args)
        {
            if (!Connected)
                throw new COMException("Not connected to a company", -1101);
            // HANA calls a procedure without an argument list; PostgreSQL wants "()".
            sql = System.Text.RegularExpressions.Regex.Replace(sql, @"^(\s*CALL\s+(""[^""]+""|[\w.]+))\s*;?\s*$", "$1()", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var cmd = new NpgsqlCommand(sql, Db, Tx);
            foreach (var a in args)
                cmd.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Runs a business object operation atomically; its error (nonzero code) is kept for GetLastError.</summary>
        internal int Run(Func<int> op, string failText = null)
        {
            if (!Connected)
                return SetError(-1101, "Not connected to a company");
            var own = Tx == null ? Db.BeginTransaction() : null;
            var tx = own ?? Tx;
            if (own == null)
                Tx.Save("di");
            else
                Tx = own;
            try
            {
                int code = op();
                if (code != 0)
                    throw new StoreException(code, failText);
                if (own != null)
                    own.Commit();
                else
                    tx.Release("di");
                return SetError(0, "");
            }
            catch (Exception e)
            {
                if (own != null)
                    own.Rollback();
                else
                    tx.Rollback("di");
                var code = e is StoreException se ? se.Code : -10;
                return SetError(code, e is PostgresException pe ? pe.MessageText : e.Message);
            }
            finally
            {
                if (own != null)
                {
                    Tx = null;
                    own.Dispose();
                }
            }
        }

        /// <summary>Like Run, but a failure throws as the DI API's services and DoQuery do; one that succeeds leaves the last error as it was
        /// (an operation that returns a code sets it).</summary>
        internal void Service(Func<int> op, string failText = null)
        {
            int code = errorCode;
            string text = errorText;
            if (Run(op, failText) != 0)
                throw new COMException(errorText, errorCode);
            SetError(code, text);
        }

        internal void Query(Action op) => Service(() => { op(); return 0; });
    }
}
