using System.Net.Http;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Common;
using CylaLia.Base.HttpTools;
using CylaLia.Core2;
using CylaLia.Core2.CrossCutting.DI;
using CylaLia.Core2.Data.Queries;
using CylaLia.Core2.Logging;
using CylaLia.Core2.Packages;
using CylaLia.Core2.Transactions;
using CylaLia.ProcessForce.API.Application.Checks;
using CylaLia.ProcessForce.API.Core.Reservations;
using CylaLia.ProcessForce.API.Documents.InventoryReceipt;
using CylaLia.ProcessForce.API.Documents.InventoryTransfers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Document;
using CylaLia.WebAPI.Model.Filter;
using CylaLia.WebAPI.Model.Logima;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Service;

namespace CylaLia.WebAPI.Controllers
{
    using Core.Checks;
    using CylaLia.Base;
    using CylaLia.Core.Units;
    using CylaLia.Core2.Exceptions;
    using CylaLia.ProcessForce.API.Items.ChangeIO;
    using CylaLia.ProcessForce.API.Reservations;
    using CylaLia.ProcessForce.API.Items.Movements;
    using CylaLia.ProcessForce.API.Documents.StockIssue;
    using CylaLia.WebAPI.Model.BusinessItem;
    using SystemCheckList = CylaLia.WebAPI.Model.Checks.SystemCheckList;

    /// <summary>
    /// Warehouse Transfer controller for Process Force API
    /// </summary>
    public partial class InventoryTransfersController : BaseController
    {
    }
}
