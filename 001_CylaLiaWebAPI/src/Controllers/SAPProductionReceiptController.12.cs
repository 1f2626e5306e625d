using CylaLia.Base;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core2.DocumentsOperator;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.Linq;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Controllers.SapDocumentsController;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.CompanyService;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.Http;
using System.Net.Http;
using Newtonsoft.Json;
using CylaLia.BaseLayer.Tools;
using Hangfire;
using CylaLia.WebAPI.Model.Services;
using CylaLia.ProcessForce.BusinessLayer.Monitoring;
using CylaLia.Tools.SAP.LookupTables;
using CylaLia.WebAPI.Model.ExceptionHandling;
using CylaLia.WebAPI.Model.SAP;
using CylaLia.WebAPI.Model.SapDocumentsModel;
using CylaLia.WebAPI.Model.BaseData;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController : BaseController
    {

    }
}
