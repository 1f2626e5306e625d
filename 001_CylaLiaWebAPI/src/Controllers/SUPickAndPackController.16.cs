using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Tools.Documents;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
    }
}
