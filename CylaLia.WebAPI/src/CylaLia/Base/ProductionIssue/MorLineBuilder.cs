using CylaLia.Connection;

namespace CylaLia.Base.ProductionIssue
{
    /// The ERP document lines of one kind made for a pick order line (U_PickOrderLineNum) from a warehouse.
    public abstract class MorLineBuilder<T> where T : MorLineBuilder<T>
    {
        private readonly string table, whsColumn;
        protected string whsCode;
        protected int morLineNum;

        protected MorLineBuilder(string table, string whsColumn = "WhsCode")
        {
            this.table = table;
            this.whsColumn = whsColumn;
        }

        public T WhsCode(string whsCode)
        {
            this.whsCode = whsCode;
            return (T)this;
        }

        public T MORLineNum(int lineNum)
        {
            morLineNum = lineNum;
            return (T)this;
        }

        /// The quantity these documents already took for the line.
        public decimal GetTotalPickedQty(WMSConnection conn) =>
            conn.ExecuteScalar<decimal>($@"SELECT IFNULL(SUM(""Quantity""), 0) FROM ""{table}"" WHERE ""{whsColumn}"" = @p0 AND ""U_PickOrderLineNum"" = @p1",
                WMSConnection.Args(whsCode, morLineNum));
    }
}
