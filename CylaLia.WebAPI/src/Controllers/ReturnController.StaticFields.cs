/*
 * Holds the return controller's static state: XML serializers for workflows and business objects,
 * and an NLog logger, each built once per type and shared by every controller instance.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using NLog;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Building an XmlSerializer is costly, so static fields let every instance reuse these.
        /// </summary>
        static XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Workflow));
        static XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(BusinessObject));
        static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        public ReturnController()
           : base()
        {
        }
    }
}
