using System.Net.Http;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.HttpTools;
using CylaLia.Core2;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Base;
    using CylaLia.WebAPI.Model.BusinessItem;

    /// <summary>
    /// Warehouse Transfer controller for Process Force API
    /// </summary>
    public partial class InventoryTransfersController : BaseController
    {
    }
}
