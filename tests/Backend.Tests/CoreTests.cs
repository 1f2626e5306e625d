/*
 * Calls connection extensions and business-item tools directly, without HTTP, on the look-ups and
 * line arithmetic the jobs use. Tests that seed rows delete them first, so a rerun starts from the
 * same state. Some tests change stored configuration through SetConfig and SaveConfig or
 * SaveSQLQueryForTransaction, and that configuration stays in the database for later tests unless
 * it is reset, as the extra-field test does in its finally block.
 */
using System.Linq;
using CylaLia;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Tools.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Tools.Extensions;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Core look-ups the jobs rest on: bins by code or barcode, item scans, batches and their stock.</summary>
    public class CoreTests
    {
        [Fact]
        public void BinsItemsAndBatchesAreFoundByCodeOrBarcodeWithValuesAsParameters()
        {
            var conn = TestDatabase.OpenConnection();
            // The bin code CT1-A'1 holds a quote, doubled here in the SQL, so the look-ups below
            // only find it if they pass values correctly. Bin 9102 has no barcode. Batch L1 has 12
            // in bin 9101 and 0 in bin 9102.
            TestDatabase.Execute(@"DELETE FROM ""OBIN"" WHERE ""AbsEntry"" IN (9101, 9102); DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'CT1';
                DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'CT-I1'; DELETE FROM ""OBCD"" WHERE ""ItemCode"" = 'CT-I1'; DELETE FROM ""OBTN"" WHERE ""AbsEntry"" = 9101;
                DELETE FROM ""OBBQ"" WHERE ""SnBMDAbs"" = 9101;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('CT1', 'Core', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"", ""BarCode"") VALUES (9101, 'CT1-A''1', 'CT1', 'B9101'), (9102, 'CT1-B', 'CT1', NULL);
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('CT-I1', 'Core item', 'Y');
                INSERT INTO ""OBCD"" (""BcdCode"", ""ItemCode"") VALUES ('590CT1', 'CT-I1');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9101, 'CT-I1', 1, 'L1');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('CT-I1', 9101, 9101, 'CT1', 12), ('CT-I1', 9101, 9102, 'CT1', 0);");

            Assert.True(conn.BinEnabled("CT1"));
            Assert.Equal(9101, conn.BinAbsEntry("B9101", "CT1"));
            Assert.Equal("CT1-A'1", conn.BinCode(9101));
            // The right bin code asked for in another warehouse gives 0, meaning not found.
            Assert.Equal(0, conn.BinAbsEntry("CT1-A'1", "OTHER"));
            // A bin code with no barcode still resolves to its warehouse.
            Assert.Equal("CT1", conn.WhsCodeFromBinOrBarOrWhsCode("CT1-B"));
            Assert.Equal("CT-I1", conn.GetItemCode("590CT1"));
            // An unknown barcode gives null rather than an empty code.
            Assert.Null(conn.GetItemCode("nothing"));
            // The item is created with ManBtchNum 'Y' and is reported as batch-managed "B".
            Assert.Equal("B", conn.GetManageType("CT-I1"));
            // Only bin 9101 holds stock of L1, since 9102 has 0, so that bin is returned.
            Assert.Equal(9101, conn.GetIsOneBinAbsBatchNumber("CT-I1", "L1", "CT1"));
            Assert.Equal(3, conn.BatchOnHandQuantityForBin(TransactionWMS.InventoryTransfer, "L1", "CT-I1", 9101, 4));
            // Standard GS1 mod-10 check: weighting the digits 3,1,3,… from the right gives 143,
            // and (10 − 143 mod 10) mod 10 = 7.
            Assert.Equal(7, CylaLia.Base.Tools.SSCC.SSCCTools.CheckDigit("10614141123456789"));
            // The out count reports the rows returned: the two bins of CT1.
            conn.ExecuteList("SELECT \"BinCode\" FROM \"OBIN\" WHERE \"WhsCode\" = 'CT1'", out int count);
            Assert.Equal(2, count);
        }
    
        [Fact]
        public void ExtraFieldsComeFromTheTransactionsSqlWithTheLineValuesAsParameters()
        {
            var conn = TestDatabase.OpenConnection();
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'CT-X1'; INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('CT-X1', 'Extra item');");
            var line = new SubBusinessItemContainer();
            line["ItemCode"] = "CT-X1";
            // No query is stored yet for GoodsIssue, so nothing is added to the line.
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsIssue, new BusinessItem(), line, conn, null, false);
            Assert.False(line.Properties.ContainsKey("ExtraFieldOne"));

            // The slot-1 query takes @ItemCode from the line as a parameter.
            ExtraFieldConfigReader.Manager.SaveSQLQueryForTransaction(conn, "GoodsIssue", 1, "SELECT \"ItemName\" FROM \"OITM\" WHERE \"ItemCode\" = @ItemCode");
            try
            {
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsIssue, new BusinessItem(), line, conn, null, true);
                // Slot 1 fills ExtraFieldOne with the item's name. No other slot is stored, so
                // ExtraFieldTwo stays absent.
                Assert.Equal("Extra item", (string)line["ExtraFieldOne"]);
                Assert.False(line.Properties.ContainsKey("ExtraFieldTwo"));
            }
            finally
            {
                // In finally, so the stored query does not outlive this test even when an
                // assertion fails.
                ExtraFieldConfigReader.Manager.SaveSQLQueryForTransaction(conn, "GoodsIssue", 1, "");
            }
        }
    
        [Fact]
        public void BinAllocationsOfALineAddUpPerBinAndBatchAndTheNextLineNumberFollowsTheHighest()
        {
            var line = new SubBusinessItemContainer();
            // B1 gets 2 and B2 gets 1. Then b1 with 3 joins B1's sub line, making 5, and an empty
            // bin is refused. That leaves two sub lines.
            Assert.True(BusinessItemTools.AddSubLineFromScanForReceipt(null, line, "B1", 2));
            Assert.True(BusinessItemTools.AddSubLineFromScanForReceipt(null, line, "B2", 1));
            Assert.True(BusinessItemTools.AddSubLineFromScanForReceipt(null, line, "b1", 3));
            Assert.False(BusinessItemTools.AddSubLineFromScanForReceipt(null, line, "", 3));
            Assert.Equal(2, line.SubLines.Count);
            Assert.Equal(5d, line.SubLines[0].GetValue<double>("Quantity"));

            BusinessItemTools.ModifyLineBinAllocations(line, 4, 7, 0);
            BusinessItemTools.ModifyLineBinAllocations(line, 1, 7, 0);
            BusinessItemTools.ModifyLineBinAllocations(line, 1, 7, 1);
            // B1 sums to 5 and all bins sum to 6, which is B1's 5 plus B2's 1.
            Assert.Equal(5d, BusinessItemTools.GetBinsFromLine(line, 7, -1, "B1").Sum(b => b.GetValue<double>("Quantity")));
            Assert.Equal(6d, BusinessItemTools.GetBinsFromLine(line, 7, -1, null).Sum(b => b.GetValue<double>("Quantity")));
            // The existing sub line is returned as the same instance, so changes made to it land
            // on the line.
            Assert.Same(line.SubLines[1], BusinessItemTools.GetExistingSubLine(line, "B2", 7));

            var group = new SubBusinessItem();
            BusinessItemTools.AddLineToBusinessItem(group, "A", "a", "W", "W", "", "0/0", "ST", "IT", -1, -1, 0, 0, 0, "", "0");
            // With the first line's WMSLineNum raised to 4, the next added line gets 4 + 1 = 5.
            group.Properties[0]["WMSLineNum"] = 4;
            Assert.Equal(5, BusinessItemTools.AddLineToBusinessItem(group, "B", "b", "W", "W", "", "0/0", "ST", "IT", -1, -1, 0, 0, 0, "", "0").GetValue<int>("WMSLineNum"));
        }

        [Fact]
        public void RequiredUdfsAndTheSignatureStopADocumentUntilFilled()
        {
            var conn = TestDatabase.OpenConnection();
            // Turns the UDF manager on, requires CTReason and CTDate for DispatchIssue, and
            // requires a signature for DispatchSingle. SaveConfig stores these for the checks
            // below.
            conn.SetConfig("UDFEnableUDFManager", "True");
            conn.SetConfig("UDFManagerRequired_DispatchIssue", "CTReason;CTDate");
            conn.SetConfig("SignatureRequired_" + TransactionWMS.DispatchSingle, "True");
            conn.SaveConfig();
            var udfs = new BusinessProperties { new BusinessProperty { Name = "CTReason", Value = "", DataType = PropertyDataType.String } };
            var type = CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.DispatchIssue;
            // An empty CTReason counts as not filled.
            Assert.Contains("must be filled", Assert.Throws<System.Exception>(() => HelperUDF.Manager.CheckRequiredUDF(conn, type, null, udfs)).Message);
            udfs[0].Value = "R1";
            // A filled CTReason still fails while CTDate is missing, with exactly this message.
            Assert.Equal("UDFs must be filled", Assert.Throws<System.Exception>(() => HelperUDF.Manager.CheckRequiredUDF(conn, type, null, udfs)).Message);
            udfs.Add(new BusinessProperty { Name = "CTDate", Value = new System.DateTime(2026, 1, 2), DataType = PropertyDataType.Date });
            // With both fields present, the check passes without throwing.
            HelperUDF.Manager.CheckRequiredUDF(conn, type, null, udfs);

            var doc = new BusinessItem();
            doc["TransactionWMS"] = (int)TransactionWMS.DispatchSingle;
            // A DispatchSingle document without DocSignature is stopped.
            Assert.Throws<System.Exception>(() => SignatureDocumentManager.Manager.CheckRequiredSignature(conn, doc));
            // The signature is set to the path of an existing file, this test assembly.
            doc["DocSignature"] = typeof(CoreTests).Assembly.Location;
            SignatureDocumentManager.Manager.CheckRequiredSignature(conn, doc);
        }
    }
}
