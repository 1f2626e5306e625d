using System;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem;
using OpenNETCF.IoC;
using Xunit;

namespace Backend.Tests
{
    /// <summary>004 PrilaVex: loaded by the service's start (D1), batch and serial numbers (D2, D3).</summary>
    public class ModuleTests
    {
        private static IGenerator Generator()
        {
            ServiceStart.Modules();
            return RootWorkItem.Services.Get<IGenerator>();
        }

        [Fact]
        public void ServiceStartLoadsThePluginAndRegistersItsGenerator()
        {
            Assert.Equal("PrilaVex.CylaLiaGenerator", Generator().GetType().FullName);
        }

        [Fact]
        public void BatchNumberComesFromTheStoredProcedureThenTheConfiguredOneElseTheDate()
        {
            var generator = Generator();
            generator.Connection = null;
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)generator.GenerateBatchNumber(null).Header["BatchNumber"]);

            var connection = TestDatabase.OpenConnection();
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""CT_WMS_BatchGenerator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'STD-001'; END $$;
                CREATE OR REPLACE PROCEDURE ""MY_BatchGenerator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'MY-001'; END $$;
                CREATE OR REPLACE PROCEDURE ""CT_WMS_SerialGenerator""(INOUT ""Serial"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Serial"" := 'SN-001'; END $$;");
            generator.Connection = connection;
            Assert.Equal("STD-001", (string)generator.GenerateBatchNumber(new BusinessItem()).Header["BatchNumber"]);
            Assert.Equal("SN-001", generator.GenerateSerialNumber("A1"));

            var writer = CustomConfigurationManager.GetWriter(connection);
            writer.SetValue("BatchGeneratorSP", "MY_BatchGenerator");
            writer.Update();
            CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            try
            {
                Assert.Equal("MY-001", (string)generator.GenerateBatchNumber(new BusinessItem()).Header["BatchNumber"]);
            }
            finally
            {
                writer.SetValue("BatchGeneratorSP", "");
                writer.Update();
                CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
        }
    }
}
