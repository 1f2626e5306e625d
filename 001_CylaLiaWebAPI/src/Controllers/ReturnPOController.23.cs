using CylaLia.Base;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.UI;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Managers.SerializationPlugin;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.Tools;
using CylaLia.Connection;
using CylaLia.WMS.Managers.Documents;
using CylaLia.WMS.Managers.MasterData;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.Base.Extensions;
using CylaLia.Base.Exceptions;
using CylaLia.WebAPI.Model.UiItem;
using CylaLia.WebAPI.Model.BO;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : BaseController
    {

   
    }
}
