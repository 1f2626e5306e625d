using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.Response;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.Documents;
using Hangfire.Dashboard;
using CylaLia.ProcessForce.API.DataService;
using CylaLia.Tools;
using CylaLia.WMS.API;
using CylaLia.ProcessForce.API;
using ExceptionHandler = CylaLia.Core.ExceptionHandler;
using ScanningItem = CylaLia.WMS.API.ScanningItem;
using CylaLia.ProcessForce.API.DataService.MasterData;
using me = CylaLia.MasterData;
using pf = CylaLia.ProcessForce;

namespace CylaLia.WebAPI.Controllers
{
    using pfd = ProcessForce.Data.DataModel;
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
    }
}
