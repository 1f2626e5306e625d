using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using OpenNETCF;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json.Linq;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController: BaseController
    {
    }
}
