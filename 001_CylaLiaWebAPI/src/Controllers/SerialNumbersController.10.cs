using CylaLia.ActivityTracker.Client.Tracking;
using CylaLia.Base;
using CylaLia.Base.GenericWrappers;
using CylaLia.Base.Managers;
using CylaLia.BaseLayer.Log;
using CylaLia.Core.Model;
using CylaLia.Core.ObjectResolvers;
using CylaLia.Core.Services.Data;
using CylaLia.Core2.BusinessLogic;
using CylaLia.Core2.Data;
using CylaLia.Product.Model;
using CylaLia.ProductionCore.Managers;
using CylaLia.ProductionCore.Managers.Hypotheses;
using CylaLia.ProductionCore.Managers.Hypotheses.Components;
using CylaLia.ProductionCore.Managers.Hypotheses.Components.Behaviours;
using CylaLia.ProductionCore.Managers.Transactions;
using CylaLia.ProductionCore.Models;
using CylaLia.Resources;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Products;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.EntityFramework.Model;
using CylaLia.WebAPI.Model.EntityFramework.Repositories;
using CylaLia.WebAPI.Model.ExceptionHandling;
using CylaLia.WebAPI.Model.ExistingCheck;
using CylaLia.WebAPI.Model.Json;
using CylaLia.WebAPI.Model.PackingMaterials;
using CylaLia.WebAPI.Model.ServerHelper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System;
using System.Dynamic;
using System.Linq.Expressions;
using System.Web;
using System.Web.Http;
using CylaLia.WebAPI.Model.Services;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : BaseController
    {
        /// <summary>
        /// Returns true only when the line is a different line of the same document and its
        /// DistNumber matches the serial being edited, ignoring case under invariant culture, so
        /// "sn-01" and "SN-01" count as a clash.
        /// </summary>
        private static bool IsSerialUsedOnOtherLine(
            SubBusinessItemContainer line,
            SubBusinessItemContainer current,
            dynamic emptySerialEdit)
        {
            // The LineId test comes first so the line being edited never matches its own serial;
            // because of the && short-circuit, DistNumber is only read and cast for other lines.
            return line.Properties.GetValue<int>("LineId") != (int)current.Properties["LineId"]
                && ((string)line.Properties["DistNumber"]).Equals(emptySerialEdit, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
