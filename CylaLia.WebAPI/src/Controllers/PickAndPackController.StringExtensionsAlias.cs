using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Web;
using System.Web.Http;
using StringExtensions = CylaLia.Base.Extensions.StringExtensions;
namespace CylaLia.WebAPI.Controllers;
public partial class PickAndPackController : BaseController
{
}
