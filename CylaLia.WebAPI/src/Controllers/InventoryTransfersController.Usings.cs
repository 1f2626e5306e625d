#region

using CylaLia.Base;

// ReSharper disable once RedundantUsingDirective
using CylaLia.Base.HttpTools;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;

using System.Web.Http;

using SubBusinessItemContainer = CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {



    }
}
