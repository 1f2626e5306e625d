/*
 * Builds the statement that calls SBO_SP_TransactionNotification for an update of a CT_WMS_OSTU
 * record by Code, in SQL Server exec or HANA call syntax; each property returns a new builder.
 */
namespace CylaLia.WebAPI.Model.Helper
{
    public class QueryPreTransactionNotice
    {
        public SQLPreTransaction SQL => new SQLPreTransaction();

        public HANAPreTransaction HANA => new HANAPreTransaction();
    }

    public class SQLPreTransaction
    {
        public string StorageUnitHeader(string code)
        {
            // Single quotes are doubled, so O'K becomes O''K; a null code yields ''.
            return string.Format("exec SBO_SP_TransactionNotification 'CT_WMS_OSTU','U',1,'Code','{0}'", code?.Replace("'", "''"));
        }
    }

    public class HANAPreTransaction
    {
        public string StorageUnitHeader(string code)
        {
            return string.Format("call SBO_SP_TransactionNotification('CT_WMS_OSTU','U',1,'Code','{0}')", code?.Replace("'", "''"));
        }
    }
}
