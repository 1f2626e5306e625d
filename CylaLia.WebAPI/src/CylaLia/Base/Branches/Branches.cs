using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core2.DI.Database;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Branches
{
    /// The company's branches (OADM.MltpBrnchs on): the user's branches (USR6), the branch of a warehouse (OWHS.BPLid).
    public class Branches
    {
        /// SQL condition on the OWHS alias keeping the warehouses of the user's branches; "" when the company has no branches.
        public string QueryWhereValidateForBranch { get; }

        public Branches(WMSConnection conn, string alias)
        {
            QueryWhereValidateForBranch = BranchEnabled(conn)
                ? $"{alias}.\"BPLid\" IN (SELECT \"BPLId\" FROM \"USR6\" WHERE \"UserCode\" = {ParamBuilder.ParseParameter(conn.UserName)})" : "";
        }

        public static bool BranchEnabled(WMSConnection conn) => conn.ExecuteScalar<string>("SELECT \"MltpBrnchs\" FROM \"OADM\"") == "Y";

        /// The document goes to the branch of its first line's warehouse, or else to the user's first branch.
        public static void AssignBranchToDocument(WMSConnection conn, Documents doc)
        {
            int branch = 0;
            if (doc.Lines.Count > 0)
            {
                doc.Lines.SetCurrentLine(0);
                branch = conn.ExecuteScalar<int>("SELECT \"BPLid\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(doc.Lines.WarehouseCode));
            }
            if (branch <= 0)
                branch = conn.ExecuteScalar<int>("SELECT MIN(\"BPLId\") FROM \"USR6\" WHERE \"UserCode\" = @p0", Args(conn.UserName));
            if (branch > 0)
                doc.BPL_IDAssignedToInvoice = branch;
        }
    }
}
