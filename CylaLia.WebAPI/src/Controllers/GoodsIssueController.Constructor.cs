/*
 * Holds the parameterless constructor and the static state shared by this part of the controller.
 * That state is a private result holder that pairs a dynamic payload with an integer kind, XML
 * serializers for workflow and business-object types, and a named NLog logger.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BO;
using System.Xml.Serialization;
using NLog;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        private class AddSUReturnType
        {
            public dynamic Content;
            /// <summary>
            /// Holds the constant 0 or 1 defined below, telling how to read Content.
            /// </summary>
            public int ContentType;

            /// ContentType: Content is the answer to send (read as HttpResponseMessage, set as AddSUReturnEnum.ResponseType.HttpResponse) or the document with the SU.
            public const int HttpResponseMessage = 0, SUDocument = 1;

            public static class AddSUReturnEnum
            {
                public static class ResponseType
                {
                    /// <summary>
                    /// These aliases copy the outer constants, so either name gives 0 or 1.
                    /// </summary>
                    public const int HttpResponse = AddSUReturnType.HttpResponseMessage, SUDocument = AddSUReturnType.SUDocument;
                }
            }
        }

        #region Xml Serializers
        /// <summary>
        /// Static fields are built once, when the class is first used, and every controller
        /// instance shares them.
        /// </summary>
        static XmlSerializer serWorkflow = new XmlSerializer(typeof(CylaLia.WebAPI.Model.UI.Workflows.Workflow));
        static XmlSerializer serBusinessobject = new XmlSerializer(typeof(BusinessObject));
        #endregion

        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        public GoodsIssueController() : base()
        { }
    }
}
