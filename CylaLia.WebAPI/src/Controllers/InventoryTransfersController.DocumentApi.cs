using System;
using System.Net;
using System.Net.Http;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Core;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    /// What the inventory transfer document API (InventoryTransfersController.DocumentRoutes) works with: its session, posting facade and error replies.
    public partial class InventoryTransfersController
    {
        private TransferFacade transferFacade;

        /// The request's API session, set by SetManagers.
        private ApiSessionManager SessionManager { get; set; }

        private WMSConnection CylaLiaBaseServer => Connection;
        private WMSConnection companyService => Connection;
        private TransferFacade TransferFacade => transferFacade ?? (transferFacade = new TransferFacade());
        private SessionCache Cache => new SessionCache(Session);

        private void SetManagers() => SessionManager = new ApiSessionManager(Connection, CustomConfiguration, Translator);

        private void LogDocument(object document, CylaLia.ProcessForce.API.Documents.Base.Enums.Documents type) =>
            Log.Debug("{0}: {1}", type, JsonConvert.SerializeObject(document));

        /// A refused request (ValidationException) answers 400, any other error 500, with the message (or the whole exception).
        private HttpResponseMessage HandleException(Exception ex, ExceptionExportType type) =>
            Request.CreateResponse(ex is ValidationException ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError,
                type == ExceptionExportType.Full ? ex.ToString() : ex.Message);

        /// An interactive wizard posts with its own document date, so it must give one.
        private void CheckInteractiveWizardStatus(InventoryTransfer iv)
        {
            if (iv.Interactive && iv.DocumentDate == default(DateTime))
                throw new ValidationException("An interactive transfer needs its document date");
        }
    }
}
