using System.Net.Http;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.HttpTools;
using CylaLia.Core2;
using CylaLia.ProcessForce.API.Application.Checks;
using CylaLia.ProcessForce.API.Core.Reservations;
using CylaLia.ProcessForce.API.Documents.InventoryReceipt;
using CylaLia.ProcessForce.API.Documents.InventoryTransfers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Base;
    using CylaLia.ProcessForce.API.Items.ChangeIO;
    using CylaLia.ProcessForce.API.Reservations;
    using CylaLia.ProcessForce.API.Items.Movements;
    using CylaLia.ProcessForce.API.Documents.StockIssue;
    using CylaLia.WebAPI.Model.BusinessItem;

    /// <summary>
    /// Warehouse Transfer controller for Process Force API
    /// </summary>
    public partial class InventoryTransfersController : BaseController
    {
    }
}
