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
        /// On the company the project's schema makes, its CT_WMS_SerialGenerator gives a new number each call.
        [Fact]
        public void SerialNumberComesFromTheStoredProcedure()
        {
            var generator = Generator();
            generator.Connection = TestDatabase.OpenConnection();
            var first = generator.GenerateSerialNumber("A1");
            Assert.Matches("^[0-9]+$", first);
            Assert.NotEqual(first, generator.GenerateSerialNumber("A1"));
        }
    }
}
