using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Serialization;
using CylaLia.WebAPI.BusinessLogic.Controller;
using CylaLia.WebAPI.BusinessLogic.Controller.Stock;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Model.Query;
using CylaLia.WebAPI.Model.Model.Service.MasterData.SerialNumbers;
using OpenNETCF;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.WebAPI.Model.Exceptions;
using CylaLia.WebAPI.Model.SwaggerMethodParameters;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json.Linq;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController: BaseController
    {
    }
}
