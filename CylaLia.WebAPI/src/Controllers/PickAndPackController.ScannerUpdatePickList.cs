/*
 * Exposes an HTTP PUT endpoint that hands scanner placeholder data and an optional printer name to
 * the shared pick-list update routine.
 */
using CylaLia.Base;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.Placeholders;

namespace CylaLia.WebAPI.Controllers
{

    public partial class PickAndPackController : BaseController
    {
        [HttpPut, Route("api/pickandpack/ScannerUpdatePickList")]
        public HttpResponseMessage ScannerUpdatePickList(ScannerPlaceholder scannerData, string printerName = "")
        {
            // scannerData must be non-null, since its PlaceHolder is read here before forwarding.
            return UpdatePickList(scannerData.PlaceHolder, printerName, "", false);
        }
    }

}
