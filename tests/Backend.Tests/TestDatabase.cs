/*
 * Builds the test database once per process and gives the tests three ways into it: plain SQL
 * through Npgsql for seeding and checking rows, and a logged-in WMSConnection. EnsureCreated drops
 * and recreates the database, runs the two schema scripts that sit in Data beside the test
 * assembly, and seeds one company row and one user. Execute, Scalar and OpenConnection each call
 * it first, so whichever runs first does the setup.
 */
using System;
using System.IO;
using CylaLia.Connection;
using CylaLia.WMS.API.BusinessObjects;
using Npgsql;

namespace Backend.Tests
{
    /// <summary>
    /// The test company: a PostgreSQL database on 127.0.0.1 made anew once per run from the ERP stand-in's schema
    /// and the WMS's own schema; each test then puts in the rows it needs.
    /// </summary>
    public static class TestDatabase
    {
        public const string Server = "127.0.0.1";
        /// <summary>
        /// The WMS_TEST_DB environment variable, when set, names the database; otherwise the
        /// default name is used.
        /// </summary>
        public static readonly string Name = Environment.GetEnvironmentVariable("WMS_TEST_DB") ?? "wms_test_company";
        public const string User = "wms";
        public const string Password = "wms";
        private static readonly object Lock = new object();
        private static bool created;

        /// <summary>
        /// With Pooling=false each Dispose really closes the server session, so no idle session
        /// stays open on a database that is about to be dropped.
        /// </summary>
        public static string ConnectionString(string database = null) => $"Host={Server};Username={User};Password={Password};Database={database ?? Name};Pooling=false";

        public static void EnsureCreated()
        {
            lock (Lock)
            {
                if (created) return;
                using (var admin = new NpgsqlConnection(ConnectionString("postgres")))
                {
                    admin.Open();
                    new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)", admin).ExecuteNonQuery();
                    new NpgsqlCommand($"CREATE DATABASE \"{Name}\"", admin).ExecuteNonQuery();
                }
                // This is set before the scripts run because Execute calls EnsureCreated again on
                // this thread; the lock is reentrant, so the nested calls see true and return
                // instead of recreating the database.
                created = true;
                var data = Path.Combine(Path.GetDirectoryName(typeof(TestDatabase).Assembly.Location), "Data");
                Execute(File.ReadAllText(Path.Combine(data, "erp-schema.sql")));
                Execute(File.ReadAllText(Path.Combine(data, "wms-schema.sql")));
                // User 1 logs in with the connection string's own credentials, and later tests
                // grant it rights through UserLink 1.
                Execute($@"INSERT INTO ""OADM"" (""CompnyName"", ""Version"", ""LawsSet"", ""MainCurncy"") VALUES ('Test company', 1000190, 'PL', 'PLN');
                    INSERT INTO ""OUSR"" (""USERID"", ""USER_CODE"", ""U_NAME"", ""PASSWORD"", ""SUPERUSER"") VALUES (1, '{User}', 'Test manager', '{Password}', 'Y');");
            }
        }

        /// <summary>A connection to the test company as the login opens it (the ERP user is the database role here).</summary>
        public static WMSConnection OpenConnection()
        {
            EnsureCreated();
            var connection = new WMSConnection(WMSBaseInfo.Manager, User, Password, Server, Name, "", true);
            // An unconnected object is not returned; the failure carries the company's last error
            // description.
            if (!connection.Connected) throw new InvalidOperationException("The test company did not connect: " + connection.Company.GetLastErrorDescription());
            return connection;
        }

        public static void Execute(string sql)
        {
            EnsureCreated();
            using (var connection = new NpgsqlConnection(ConnectionString()))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no rows.
        /// </summary>
        public static object Scalar(string sql)
        {
            EnsureCreated();
            using (var connection = new NpgsqlConnection(ConnectionString()))
            {
                connection.Open();
                return new NpgsqlCommand(sql, connection).ExecuteScalar();
            }
        }
    }
}
