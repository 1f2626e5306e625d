using CylaLia.Base;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.Http;
using System.Net.Http;
using Newtonsoft.Json;
using Hangfire;
using CylaLia.WebAPI.Model.Services;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController : BaseController
    {

    }
}
