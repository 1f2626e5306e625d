using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using CylaLia.Core2.Services.Localization;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.BusinessItem.Tools;
using CylaLia.WebAPI.Model.Transport;
using CylaLia.WebAPI.Model.TransportBinary;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Camera;
using CylaLia.WebAPI.Tools.Transports;
using CylaLia.WMS.Common.Core;
using CylaLia.WMS.Common.Model;
using CylaLia.WMS.Common.Model.SO;
using CylaLia.WMS.Services.Generic;
using CylaLia.WMS.Services.GRPO;
using CylaLia.WMS.Services.PackageDefinitions;
using CylaLia.WMS.Services.Picking;
using CylaLia.WMS.Services.Setting;
using CylaLia.WMS.Services.WhsT;
using OpenNETCF.IoC;
using SAPbobsCOM;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Mvc;

namespace CylaLia.WebAPI.Controllers
{
	public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
	{
	}
}
