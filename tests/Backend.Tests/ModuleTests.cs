using System;
using CylaLia.Base;
using OpenNETCF.IoC;
using Xunit;

namespace Backend.Tests
{
    /// <summary>004 PrilaVex: loaded by the service's start (D1), serial numbers (D3).</summary>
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

        /// D2 (batch numbers) runs through A15's route in BatchNumberTests.
        [Fact]
        public void SerialNumberComesFromTheStoredProcedure()
        {
            var generator = Generator();
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""CT_WMS_SerialGenerator""(INOUT ""Serial"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Serial"" := 'SN-001'; END $$;");
            generator.Connection = TestDatabase.OpenConnection();
            Assert.Equal("SN-001", generator.GenerateSerialNumber("A1"));
        }
    }
}
