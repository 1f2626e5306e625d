using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A15 batch generation through the 004 plug-in's generator (D2).</summary>
    public class BatchNumberTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void GenerateTakesTheBatchFromThePluginsProcedureTheConfiguredOneElseTheDate()
        {
            var client = ServiceHost.Client(Token.Value);
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""CT_WMS_BatchGenerator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'A15-STD'; END $$;
                CREATE OR REPLACE PROCEDURE ""A15_Generator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'A15-OWN'; END $$;");
            var item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I"), ("DistNumber", "")));
            Assert.Equal(new[] { "A15-STD", "A15-STD" }, new[] { "BatchNumber", "DistNumber" }.Select(n => (string)item["Header"].First(p => (string)p["Name"] == n)["Value"]));

            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('BatchGeneratorSP', 'BatchGeneratorSP', 'A15_Generator')");
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(client.DefaultRequestHeaders.GetValues("token").First());
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            try
            {
                item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I")));
                Assert.Equal("A15-OWN", (string)item["Header"].First(p => (string)p["Name"] == "BatchNumber")["Value"]);
            }
            finally
            {
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'BatchGeneratorSP'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
            // A procedure that gives no number leaves the date.
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""CT_WMS_BatchGenerator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := NULL; END $$;");
            item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I")));
            Assert.Equal(System.DateTime.Now.ToString("yyyy-MM-dd"), (string)item["Header"].First(p => (string)p["Name"] == "BatchNumber")["Value"]);
        }
    }
}
