using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.Base.Extensions.Http;
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Tools;
using OpenNETCF.IoC;
using SAPbobsCOM;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.Description;

namespace CylaLia.WebAPI.Controllers
{
	public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
	{
	}
}
