#region

using CylaLia.Base;

// ReSharper disable once RedundantUsingDirective
using CylaLia.Base.Cache.Locker;
using CylaLia.Base.Cache.Locker.Enums;
using CylaLia.Base.Helpers;
using CylaLia.Base.HttpTools;
using CylaLia.Core2.Documents.Exceptions.Interfaces;
using CylaLia.Core2.Threading;
using CylaLia.Core2.WMS;
using CylaLia.Core2.WMS.Interface;
using CylaLia.Core2.WMS.Models;
using CylaLia.Core2.Utils;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Documents.InventoryTransfer;
using CylaLia.ProcessForce.API.Items;
using CylaLia.WebAPI.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Subcontainer;
using CylaLia.WebAPI.Model.Extensions;
using CylaLia.WebAPI.Model.ModelState;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.SQLAssistant;
using CylaLia.WebAPI.SQLAssistant.Models;
using CylaLia.WebAPI.WMSCore;
using CylaLia.WebAPI.WMSCore.BatchManager.Exceptions;
using CylaLia.WebAPI.WMSCore.Requests;
using CylaLia.WebAPI.WMSCore.WMSDocuments.Exceptions;
using CylaLia.WebAPI.WMSCore.WMSDocuments.WarehouseDocumentProcesors;
using CylaLia.Core2.Common;
using CylaLia.Core2.WMS.Logic;
using SAPbobsCOM;

using System.Web.Http;

using CylaLia.WebAPI.WMSCore.BatchManager.Containers;
using BarcodeValidationResponse = CylaLia.WebAPI.WMSCore.Responses.BarcodeValidationResponse;
using SubBusinessItemContainer = CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {



    }
}
