using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.Documents;
using Hangfire.Dashboard;
using CylaLia.Tools;
using CylaLia.WMS.API;
using CylaLia.ProcessForce.API;
using pf = CylaLia.ProcessForce;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
    }
}
