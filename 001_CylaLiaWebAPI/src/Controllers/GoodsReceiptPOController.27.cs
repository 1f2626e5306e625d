using CylaLia.Base;
using CylaLia.Core2.Addons;
using CylaLia.WebAPI.DI;
using CylaLia.WebAPI.Integration;
using CylaLia.WebAPI.Model.BarcodeStructureModel;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItemParser;
using CylaLia.WebAPI.Model.Extensions;
using CylaLia.WebAPI.Model.HardIntegration;
using CylaLia.WebAPI.Model.Session;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.Workflow.ProcessForce.WMS.API.DocumentEngine;
using CylaLia.Workflow.ProcessForce.WMS.API.DocumentEngine.DocumentOperations;
using CylaLia.Workflow.ProcessForce.WMS.API.DocumentEngine.ExtensionControllers;
using CylaLia.Workflow.ProcessForce.WMS.API.DocumentEngine.ExtensionControllers.DataAdder;
using CylaLia.Workflow.ProcessForce.WMS.API.DocumentEngine.ExtensionControllers.ItemFilter;
using CylaLia.Workflow.ProcessForce.WMS.API.DocumentEngine.ValidationScopes;
using IoC.Web.Api;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using CylaLia.Tools.Documents;
using CylaLia.Workflow.ProcessForce.WMS.API;
using CylaLia.WebAPI.Model.Models.GoodsReceiptPO;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController
        : BaseController
    {
    }
}
