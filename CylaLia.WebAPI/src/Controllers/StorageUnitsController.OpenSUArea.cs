/*
 * Turns on area mode for a cached storage-unit business object, keyed on a licence plate code, and
 * returns the result as JSON. The request body must hold the storage unit first and the licence
 * plate second. Header values come from the matching licence plate and the configuration for the
 * unit's transaction.
 */
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Managers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml.Serialization;
using CylaLia.WMS.API.BOCache;
using NLog;
using CylaLia.Tools;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        private static XmlSerializer serWorkflow = new XmlSerializer(typeof(CylaLia.WebAPI.Model.UI.Workflows.Workflow));

        [HttpPut]
        [Route("api/su/OpenSUArea")]
        public HttpResponseMessage OpenSUArea([FromBody] BusinessItemPlaceholder items)
        {
            BusinessItem suBO = items.BusinessItems[0];
            var boCache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            // Later edits apply to the cached object, not to the one sent in the request.
            suBO = boCache.GetCachedBO(suBO);

            var suLP = items.BusinessItems[1];
            
            // The SUCode value is used when the licence plate header has an entry by that name;
            // otherwise the Code value is used.
            string suCode = suLP.Header.Exists(k => k.Name.EqualsICIC("SUCode")) ? suLP.GetValue<string>("SUCode") : suLP.GetValue<string>("Code");

            suBO["UseArea"]=true;
            suBO["EnableArea"]=true;
            suBO["EnableAreaCode"]=suCode;
            
            var actlLP = DocumentsTools.FindLicencePlate(suBO,suCode);
            SubBusinessItemContainer LPToUpdate = new SubBusinessItemContainer();
            LPToUpdate.Properties.AddRange(actlLP.Header);

            var trans = (TransactionWMS)suBO.Header.GetValue<int>("TransactionWMS");
            // The licence plate's header and user fields are passed in so configured values can be
            // loaded into the storage unit's header.
            CylaLia.Base.Managers.NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(trans, suBO, LPToUpdate, Connection, actlLP.UserFields);
            // Fallback label, e.g. a code of "A1" gives "SU: A1".
            if(string.IsNullOrEmpty(suBO["AreaInfo"])){
                suBO["AreaInfo"] = string.Format("SU: {0}", suBO["EnableAreaCode"]);
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The full object is stored in the cache before thinning, so only the response gets
            // the reduced copy.
            boCache.UpdateBO(suBO);
            suBO = boCache.ThinnerBO(suBO);
            response.Content = new StringContent(JsonConvert.SerializeObject(suBO));
            return response;
        }
    }
}
