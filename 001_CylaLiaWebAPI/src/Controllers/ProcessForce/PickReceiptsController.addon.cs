using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController
    {
        /// The series the pick receipt's goods receipt (object 59) is posted in: the one the item names, else the user's default.
        private int GetSeries(BusinessItem item)
        {
            int series = item.GetValue<int>("Series", 0);
            return series > 0 ? series : DocumentSeriesTool.DefaultSeriesForUer(Connection, "59");
        }
    }
}
