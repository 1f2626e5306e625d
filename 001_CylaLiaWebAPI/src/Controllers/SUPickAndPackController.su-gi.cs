using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController
    {
        /// The transaction and the document that AddBatchLinesFromSubBusinessItem builds lines for.
        private TransactionWMS transactionWMS;
        private BusinessItem value;
    }
}
