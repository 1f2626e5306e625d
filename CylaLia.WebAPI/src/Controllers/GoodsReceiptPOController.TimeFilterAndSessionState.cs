using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System.Web;
using System.Web.Http;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController
        : CylaLia.Base.BaseController
    {
    }
}
