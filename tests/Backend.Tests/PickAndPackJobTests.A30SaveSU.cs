using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A30_SaveSURecordsTheNewUnitOnThePickListAndRefusesOneWithoutCode()
        {
            int abs = PickAndPackTests.PickList("PPJ-I30", "PPJW30");
            string Save(string suCode) => Send("api/pickandpack/savesu?printerName=", "{\"BusinessItems\":[" + Header(("BaseDocEntry", abs), ("BaseDocumentType", 17), ("PickAbsEntry", abs))
                + "," + Header(("SUCode", suCode), ("SSCC", ""), ("CardCode", "PPJ-C30"), ("NetWgt", 0), ("GrossWgt", 0)) + "]}").Content.ReadAsStringAsync().Result;

            Assert.Contains("PPJ-S30", Save("PPJ-S30"));
            Assert.Equal(abs, TestDatabase.Scalar(@"SELECT ""U_TrnEntry"" FROM ""@CT_WMS_OSUA"" WHERE ""U_SUCode"" = 'PPJ-S30'"));
            Assert.Contains("Storage unit code is missing", Save(""));
        }
    }
}
