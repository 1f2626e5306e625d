using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class BatchNumbersController
    {
        /// With the selected-batches view, the batch query limited to the batch chosen on the screen (DistNumber); the whole query when none is chosen.
        private string EnableOnlySelectedBatches(BusinessItem item, string query)
        {
            if (string.IsNullOrEmpty(item.GetValue("DistNumber", string.Empty)))
                return query;
            return "SELECT * FROM (" + query + ") \"SelectedBatches\" WHERE \"SelectedBatches\".\"DistNumber\" = " + SQLTools.Manager.GetSQLQuery(Connection, "'@DistNumber'", item);
        }
    }
}
