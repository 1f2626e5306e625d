using CylaLia.Base.UDF;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.SU
{
    public partial class SUTools
    {
        /// The user-field configuration of a storage unit's header in the given transaction: the production one for units made
        /// on production documents, otherwise the storage-unit one.
        public static UDFConfigReader.ConfigTransactionType GetUDFConfigTransactionTypeForSUHeader(TransactionWMS transaction)
        {
            switch (transaction)
            {
                case TransactionWMS.ProductionReceipt:
                case TransactionWMS.ProductionIssue:
                    return UDFConfigReader.ConfigTransactionType.SU_ProductionOrder;
                default:
                    return UDFConfigReader.ConfigTransactionType.SUInfo;
            }
        }
    }
}
