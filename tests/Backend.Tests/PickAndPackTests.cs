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

        [Fact]
        public void CatchWeightBoxesArePickedOnlyForCatchWeightLinesAndReadBackPerBatch()
        {
            var conn = TestDatabase.OpenConnection();
            int abs = PickList("PP-CW1", "PPW3");
            TestDatabase.Execute(@"UPDATE ""OITM"" SET ""U_CTCatchWeight"" = 'Y', ""ManBtchNum"" = 'Y' WHERE ""ItemCode"" = 'PP-CW1';");
            var bi = new CylaLia.WebAPI.Model.BusinessItem.BusinessItem();
            var group = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItem();
            bi.Childs.Add(group);
            foreach (var item in new[] { "PP-CW1", "PP-I9" })
            {
                var line = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
                line["ItemCode"] = item; line["PickAbsEntry"] = abs; line["PickLineNum"] = 0;
                foreach (var q in new[] { 2.5, 3.0 })
                    line.SubLines.Add(new System.Collections.Generic.Dictionary<string, object> { { "DistNumber", "PP-B1" }, { "Quantity", q }, { "LineId", line.SubLines.Count } });
                group.Properties.Add(line);
            }
            CylaLia.Base.CatchWeight.CatchWeightManager.Manager.SetCatchItems(conn, bi);
            Assert.True((bool)group.Properties[0]["CatchWeightItem"]);
            Assert.False((bool)group.Properties[1]["CatchWeightItem"]);
            CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, bi, "156").Execute();

            var boxes = CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, abs, 0, "PP-B1");
            Assert.Equal(new[] { 2.5, 3.0 }, boxes.Select(b => Convert.ToDouble((object)b.Header["Quantity"])).OrderBy(q => q));
            Assert.Empty(CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, abs, 0, "PP-B2"));
        }
    }
}
