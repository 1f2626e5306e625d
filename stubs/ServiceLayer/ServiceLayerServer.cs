// Stand-in for the ERP's Service Layer (its web service, a host that can't be had) with the serialization add-on's resources:
// answers on a local address with HttpListener. It signs in a company and user the ERP stand-in knows (the company database on
// the given PostgreSQL server, its OUSR user and password), answers the add-on's master data (@CT_SR_OSMD) for the $filter forms
// the WMS sends (Field eq 'value' joined by and/or, in parentheses) and keeps the posted serialization transactions
// (@CT_SR_OSTR and its lines @CT_SR_STR1). Nothing else.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace ServiceLayer
{
    public class ServiceLayerServer : IDisposable
    {
        private static readonly string[] MasterDataFields = { "Code", "U_SSCC", "U_ItemCode", "U_DistNumber", "U_WhsCode", "U_BinCode", "U_LStatus" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string databaseServer;
        /// The signed-in sessions: session id -> company database.
        private readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();

        /// address: the prefix to answer on (http://host:port/); databaseServer: the ERP stand-in's PostgreSQL server (PGUSER/PGPASSWORD sign in to it).
        public ServiceLayerServer(string address, string databaseServer)
        {
            this.databaseServer = databaseServer;
            listener.Prefixes.Add(address);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Answer, null); }
            catch (Exception) { return; }
            int status = 200;
            object answer;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string company = null;
                if (path.EndsWith("/b1s/v1/Login", StringComparison.OrdinalIgnoreCase) && context.Request.HttpMethod == "POST")
                    answer = Login(JObject.Parse(body));
                else if (!sessions.TryGetValue(context.Request.Cookies["B1SESSION"]?.Value ?? "", out company))
                    throw new UnauthorizedAccessException("Invalid session.");
                else if (path.EndsWith("/b1s/v1/SerializationMasterData", StringComparison.OrdinalIgnoreCase) && context.Request.HttpMethod == "GET")
                    answer = new { value = MasterData(company, context.Request.QueryString["$filter"], context.Request.QueryString["$skip"], context.Request.QueryString["$top"]) };
                else if (path.EndsWith("/b1s/v1/SerializationTransactions", StringComparison.OrdinalIgnoreCase) && context.Request.HttpMethod == "POST")
                {
                    // Only the new DocEntry comes back here, while the Service Layer answers a
                    // created entity with the whole entity.
                    answer = new { DocEntry = PostTransaction(company, JObject.Parse(body)) };
                    status = 201;
                }
                else
                {
                    status = 404;
                    answer = Error("Unknown resource.");
                }
            }
            catch (UnauthorizedAccessException e) { status = 401; answer = Error(e.Message); }
            catch (Exception e) { status = 400; answer = Error(e.Message); }
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static object Error(string message) => new { error = new { code = -1, message = new { lang = "en-us", value = message } } };

        private NpgsqlConnection Open(string company)
        {
            var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = databaseServer, Database = company, Pooling = false }.ConnectionString);
            connection.Open();
            return connection;
        }

        private object Login(JObject credentials)
        {
            string company = (string)credentials["CompanyDB"], user = (string)credentials["UserName"], password = (string)credentials["Password"];
            try
            {
                using (var db = Open(company))
                {
                    var command = new NpgsqlCommand(@"SELECT COUNT(*) FROM ""OUSR"" WHERE ""USER_CODE"" = @u AND ""PASSWORD"" = @p AND EXISTS (SELECT 1 FROM ""OADM"")", db);
                    command.Parameters.AddWithValue("u", user ?? "");
                    command.Parameters.AddWithValue("p", password ?? "");
                    if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                        throw new UnauthorizedAccessException("Invalid user name or password.");
                }
            }
            catch (PostgresException)
            {
                throw new UnauthorizedAccessException("Company database '" + company + "' does not exist.");
            }
            var session = Guid.NewGuid().ToString();
            sessions[session] = company;
            // Sessions here never expire, and the login answer sets no B1SESSION cookie. The
            // Service Layer sends that cookie with the login and drops a session after its
            // timeout. Here the caller must put the returned SessionId into the cookie itself.
            return new { SessionId = session, SessionTimeout = 30 };
        }

        /// The master data matching the filter: each "Field eq 'value'" becomes a parameter, the and/or and parentheses stay.
        private List<Dictionary<string, object>> MasterData(string company, string filter, string skip, string top)
        {
            var parameters = new List<object>();
            var where = Regex.Replace(filter ?? "", @"(\w+) eq '((?:[^']|'')*)'", m =>
            {
                if (!MasterDataFields.Contains(m.Groups[1].Value)) throw new Exception("Property '" + m.Groups[1].Value + "' is invalid.");
                parameters.Add(m.Groups[2].Value.Replace("''", "'"));
                return $"\"{m.Groups[1].Value}\" = @p{parameters.Count - 1}";
            });
            if (Regex.Replace(where, @"""\w+"" = @p\d+|\band\b|\bor\b|[()\s]", "").Length > 0) throw new Exception("Invalid $filter.");
            // Without $top, every matching row comes back in one answer. The Service Layer instead
            // pages its results, 20 by default, with a next link.
            var sql = "SELECT " + string.Join(", ", MasterDataFields.Select(f => $"\"{f}\"")) + " FROM \"@CT_SR_OSMD\"" + (where.Trim().Length > 0 ? " WHERE " + where : "")
                + " ORDER BY \"Code\"" + (int.TryParse(top, out int t) ? " LIMIT " + t : "") + (int.TryParse(skip, out int s) ? " OFFSET " + s : "");
            using (var db = Open(company))
            {
                var command = new NpgsqlCommand(sql, db);
                for (int i = 0; i < parameters.Count; i++) command.Parameters.AddWithValue("p" + i, parameters[i]);
                var rows = new List<Dictionary<string, object>>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(MasterDataFields.ToDictionary(f => f, f => reader[f] is DBNull ? null : reader[f]));
                return rows;
            }
        }

        private int PostTransaction(string company, JObject transaction)
        {
            using (var db = Open(company))
            using (var tx = db.BeginTransaction())
            {
                var header = new NpgsqlCommand(@"INSERT INTO ""@CT_SR_OSTR"" (""U_DocEntry"", ""U_ObjType"", ""U_UserSign"") VALUES (@d, @o, @u) RETURNING ""DocEntry""", db, tx);
                header.Parameters.AddWithValue("d", (int)transaction["U_DocEntry"]);
                header.Parameters.AddWithValue("o", (string)transaction["U_ObjType"] ?? "");
                header.Parameters.AddWithValue("u", (int?)transaction["U_UserSign"] ?? 0);
                int docEntry = Convert.ToInt32(header.ExecuteScalar());
                int lineId = 0;
                foreach (var line in transaction["Lines"] ?? new JArray())
                {
                    var insert = new NpgsqlCommand(@"INSERT INTO ""@CT_SR_STR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_SN"") VALUES (@d, @l, @n, @i, @w, @s)", db, tx);
                    insert.Parameters.AddWithValue("d", docEntry);
                    insert.Parameters.AddWithValue("l", ++lineId);
                    insert.Parameters.AddWithValue("n", (int?)line["U_LineNum"] ?? 0);
                    insert.Parameters.AddWithValue("i", (string)line["Line"]?["U_ItemCode"] ?? "");
                    insert.Parameters.AddWithValue("w", (string)line["Line"]?["U_WhsCode"] ?? "");
                    insert.Parameters.AddWithValue("s", (string)line["Line"]?["Code"] ?? "");
                    insert.ExecuteNonQuery();
                }
                tx.Commit();
                return docEntry;
            }
        }

        public void Dispose() => listener.Close();
    }
}
