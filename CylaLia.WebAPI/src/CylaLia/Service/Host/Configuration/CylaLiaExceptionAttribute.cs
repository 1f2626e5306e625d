/*
 * Global Web API exception filter that turns an unhandled action exception into a 500 response. It
 * logs the exception message, the request method and URI, and the full exception. When the message
 * equals SAPConnectionError (ignoring case), that message becomes the reason phrase. Any other
 * exception keeps the phrase "Critical Exception" and is passed, with the request's WMS
 * connection, to the connection manager's HRESULT check. The response body is the exception
 * message run through that connection's translator.
 */
using CylaLia.Connection;
using CylaLia.Base;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using NLog;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Translations;
using CylaLia.Base.Extensions.Http;

namespace CylaLia.Service.Host.Configuration
{
    internal class CylaLiaExceptionAttribute : ExceptionFilterAttribute
    {
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            _log.Error("Error occured with mesage: {0}", actionExecutedContext.Exception.Message);
            _log.Info("{0} {1}", actionExecutedContext.Request.Method, actionExecutedContext.Request.RequestUri);
            _log.Fatal(actionExecutedContext.Exception, "Error details");
            var reasonPhrase = "Critical Exception";
            if (actionExecutedContext.Exception.Message.Equals("SAPConnectionError", StringComparison.InvariantCultureIgnoreCase))
                reasonPhrase = actionExecutedContext.Exception.Message;
            else
                ExceptionConnectionManager.Manager.CheckException_HRESULT(actionExecutedContext.Request.GetWMSConnection(),actionExecutedContext.Exception);
            // Only the body text is translated; the reason phrase stays untranslated.
            Translator translator = actionExecutedContext.Request.GetWMSConnection().Translator();
            throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(translator.Translate(actionExecutedContext.Exception.Message)),
                ReasonPhrase = reasonPhrase
            });
        }
    }
}
