using System.Net;
using System.Net.Http;
using CylaLia.Base.Tools;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt;
using CylaLia.ProcessForce.API.Errors;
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

        /// The add-on's action of that interface on the request's company (the production receipt's one is the WMS's own).
        private T New<T>() where T : class =>
            typeof(T) == typeof(ICreatePickReceiptForProductionReceipt) ? (T)(object)new CreatePickReceiptForProductionReceiptAction(Connection) : ProcessForceApi.New<T>(Connection.Company);

        /// The answer being made for the request.
        private HttpResponseMessage Response => Request.CreateResponse();

        /// A fault of an action answers the request with its text.
        private void HandleActionErrors(ProcessErrorEventArgs error) => throw new CTWebAPIException(error.Message, HttpStatusCode.BadRequest);
    }
}
