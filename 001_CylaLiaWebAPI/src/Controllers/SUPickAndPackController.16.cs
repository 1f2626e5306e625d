using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Formatters;
using CylaLia.WebAPI.Model.SystemBusinessItem;
using CylaLia.WebAPI.Utils;
using SAPbouiCOM;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Extensions;
using CylaLia.AppEngine.SerializationPlugin.API;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
    }
}
