using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    [TimeActionFilter]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
    }
}
