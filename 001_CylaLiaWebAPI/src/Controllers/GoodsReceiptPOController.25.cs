using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder.Base;
using CylaLia.SAP.CacheBag;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Attributes;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Exceptions;
using CylaLia.WebAPI.Model.Extensions;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Correlation;
using CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Sessions;
using CylaLia.WMSAddOn.DataBase.NamingConvention.TemporaryLocks;
using CylaLia.WMSAddOn.DataBase.Queries;
using SAPbobsCOM;
using System.Web.Mvc;

namespace CylaLia.WebAPI.Controllers
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    [TimeActionFilter]
    public partial class GoodsReceiptPOController : BaseController
    {
    }
}
