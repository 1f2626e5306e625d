using CylaLia.Base;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.Managers;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Base.Extensions;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {

   
    }
}
