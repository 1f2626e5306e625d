using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.Tools
{
    public static class SerialTools
    {
        /// The SQL value of the serial quantity allocated to other documents, for the queries of the transaction: the ERP keeps
        /// no serial allocations apart from the documents here, so none.
        public static string GetAllocValueSQL(TransactionWMS transactionWMS, WMSConnection conn) => "0";

        public static string GetAllocValueSQL(WMSConnection conn) => GetAllocValueSQL(TransactionWMS.None, conn);
    }
}
