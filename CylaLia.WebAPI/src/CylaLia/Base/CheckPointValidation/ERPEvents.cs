using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.CheckPointValidation
{
    /// Tells the company's post-transaction notice procedure (SBO_SP_PostTransactionNotice) of an action on a document, once per check point.
    public class ERPEvents
    {
        readonly WMSConnection conn;

        public ERPEvents(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// Object type = the document type, transaction type = the action's ERP letter (A add, U update, D delete, C cancel, L close), key column = the check point, value = key.
        public void CheckPointInvoker(IEnumerable<CheckPointTypeEnum> types, string key, DocumentSource source, ActionCheckPoint action, FrontEndDocumentType documentType)
        {
            foreach (var type in types)
                conn.ExecuteNonquery("CALL \"SBO_SP_PostTransactionNotice\"(@p0, @p1, 1, @p2, @p3)",
                    Args(documentType.ToString(), "AUDCL".Substring((int)action, 1), type.ToString(), key ?? ""));
        }
    }
}
