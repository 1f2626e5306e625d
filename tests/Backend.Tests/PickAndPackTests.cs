using System;
using System.Linq;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Pick and pack: picked quantities booked on pick lists with the storage-unit actions they make, and the checks they rest on.</summary>
    public class PickAndPackTests
    {
        private static int pickListSeq = 9000;

        /// A released pick list of one line (5 of the item from a sales order line) in a warehouse without bins; returns its AbsEntry.
        internal static int PickList(string item, string whs, double released = 5)
        {
            int abs = System.Threading.Interlocked.Increment(ref pickListSeq);
            TestDatabase.Execute($@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('{item}', 'Item {item}') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('{whs}', 'W {whs}') ON CONFLICT DO NOTHING;
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"", ""Status"") VALUES ({abs}, '', 'R');
                INSERT INTO ""PKL1"" (""AbsEntry"", ""PickEntry"", ""OrderEntry"", ""OrderLine"", ""BaseObject"", ""RelQtty"") VALUES ({abs}, 0, {abs}, 0, 17, {released});");
            return abs;
        }

        private static PickAndPackDelta Delta(int abs, string item, string whs, double qty, string su) => new PickAndPackDelta
        {
            PickAndPackEntry = abs, PickAndPackLineNum = 0, BaseDocEntry = abs, BaseDocumentType = 17, ItemCode = item, WhsCode = whs,
            DeltaQuantity = qty, DeltaQuantityBaseUnit = qty, SUCode = su, RootSU = su, ActionType = SuActionType.PickFromExistingSU
        };

        [Fact]
        public void PickingFromAUnitBooksThePickListAndRecordsTheActionButNotBeyondTheReleasedQuantity()
        {
            var conn = TestDatabase.OpenConnection();
            int abs = PickList("PP-I1", "PPW1");
            var actions = StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(conn);
            var service = new PickAndPackActivityPushService(new NewSUPickAndPackDeltaValidator(), actions);

            var done = service.PushBulkForExistingSU(new[] { Delta(abs, "PP-I1", "PPW1", 3, "PP-SU1") }.ToList(), conn, new PickFromExistingSUOptions());
            Assert.True(done.Success, done.ErrorMessage);
            Assert.Equal(3m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
            Assert.Equal(3d, actions.GetByTransactionGroupped("PP-SU1", abs, conn).Single().QuantityBaseUnit);

            var refused = service.PushBulkForExistingSU(new[] { Delta(abs, "PP-I1", "PPW1", 4, "PP-SU1") }.ToList(), conn, new PickFromExistingSUOptions());
            Assert.False(refused.Success);
            Assert.Equal("Cannot pick more than 2", refused.ErrorMessage);
            Assert.Equal(3m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
            Assert.Single(actions.GetByTransactionAll("PP-SU1", abs, conn));

            var unpicked = service.PushBulkForExistingSU(new[] { Delta(abs, "PP-I1", "PPW1", -3, "PP-SU1") }.ToList(), conn, new PickFromExistingSUOptions());
            Assert.True(unpicked.Success, unpicked.ErrorMessage);
            Assert.Empty(actions.GetByTransactionGroupped("PP-SU1", abs, conn));
        }

        [Fact]
        public void ADeltaWithoutAUnitOrOnAnUnknownPickListIsRefused()
        {
            var conn = TestDatabase.OpenConnection();
            var service = new PickAndPackActivityPushService(new NewSUPickAndPackDeltaValidator(), StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(conn));
            Assert.Equal("Storage unit code is missing", service.Push(Delta(1, "PP-I2", "PPW1", 1, null), conn, new AddItemToSUOptions()).ErrorMessage);
            Assert.Equal("Pick list 987654 not found", service.Push(Delta(987654, "PP-I2", "PPW1", 1, "PP-SU2"), conn, new AddItemToSUOptions()).ErrorMessage);
        }
    }
}
