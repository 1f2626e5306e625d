using System;
using CylaLia.Connection;

namespace CylaLia.ProcessForce.API.Generators
{
    /// The manufacturing add-on's batch numbers: the manufacturing order's number (else today's date) and the next
    /// free sequence of the item's batches under it, e.g. "1042-003"; the batch takes the given revision.
    public static class BatchNumberGenerator
    {
        public static BatchNumberGeneratedResults GenerateBatch(string token, string itemCode, string classification, string revisionCode, string revisionName, bool sapDocument, string morDocNum, string pickDocNum)
        {
            var connection = ConnectionManager.Manager.GetConnection(token);
            var prefix = (string.IsNullOrEmpty(morDocNum) ? DateTime.Today.ToString("yyyyMMdd") : morDocNum) + "-";
            var count = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBTN\" WHERE \"ItemCode\" = @p0 AND \"DistNumber\" LIKE @p1", WMSConnection.Args(itemCode, prefix + "%"));
            return new BatchNumberGeneratedResults { DistNumber = prefix + (count + 1).ToString("000"), Revision = revisionCode, RevisionDscription = revisionName, Status = "0" };
        }
    }
}
