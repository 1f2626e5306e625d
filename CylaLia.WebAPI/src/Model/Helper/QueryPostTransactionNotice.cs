/*
 * Builds the statement that calls SBO_SP_PostTransactionNotice for an update of a CT_WMS_OSTU
 * record by Code, in SQL Server exec or HANA call syntax; each property returns a new builder.
 */
namespace CylaLia.WebAPI.Model.Helper
{
    public class QueryPostTransactionNotice
    {
        public SQLPostTransaction SQL => new SQLPostTransaction();

        public HANAPostTransaction HANA => new HANAPostTransaction();
    }

    public class SQLPostTransaction
    {
        public string StorageUnitHeader(string code)
        {
            // Single quotes are doubled, so O'K becomes O''K; a null code yields ''.
            return string.Format("exec SBO_SP_PostTransactionNotice 'CT_WMS_OSTU','U',1,'Code','{0}'", code?.Replace("'", "''"));
        }
    }

    public class HANAPostTransaction
    {
        public string StorageUnitHeader(string code)
        {
            return string.Format("call SBO_SP_PostTransactionNotice ('CT_WMS_OSTU','U',1,'Code','{0}')", code?.Replace("'", "''"));
        }
    }
}
