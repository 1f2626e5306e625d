using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.ExceptionResult;
using CylaLia.WebAPI.Model.Response;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.WebAPI.Extensions;
using CylaLia.WebAPI.Model.Filter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Header;
using CylaLia.Tools.Documents;
using Hangfire.Dashboard;
using CylaLia.ProcessForce.API.DataService;
using CylaLia.Tools;
using CylaLia.WebAPI.Model.PickAndPack;
using CylaLia.WMS.API;
using CylaLia.ProcessForce.API;
using ExceptionHandler = CylaLia.Core.ExceptionHandler;
using static CylaLia.WebAPI.Helpers.HelperFunctions;
using CylaLia.WebAPI.DataServices;
using ScanningItem = CylaLia.WMS.API.ScanningItem;
using CylaLia.ProcessForce.API.DataService.MasterData;
using me = CylaLia.MasterData;
using pf = CylaLia.ProcessForce;
using CylaLia.WebAPI.Model.PickAndPack.PickList;
using CylaLia.WebAPI.Model.PickAndPack.ScanningWorkPlace;
using CylaLia.WebAPI.Model.PickAndPack.NewScanningWorkPlace;
using CylaLia.WebAPI.Model.Line;

namespace CylaLia.WebAPI.Controllers
{
    using pfd = ProcessForce.Data.DataModel;
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
    }
}
