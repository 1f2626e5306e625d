using System;
using System.Net;
using System.Net.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        /// The answer of a posting: the value as JSON with the status.
        private HttpResponseMessage PostResult(object value, HttpStatusCode status) => ResponseTools.GetResponse(value, status);

        /// The answer of a failed posting: the error's message with the status (500 unless given).
        private HttpResponseMessage PostResult(Exception ex, HttpStatusCode status = HttpStatusCode.InternalServerError)
        {
            Log.Error(ex, ex.Message);
            return new HttpResponseMessage(status) { Content = new StringContent(ex.Message) };
        }
    }
}
