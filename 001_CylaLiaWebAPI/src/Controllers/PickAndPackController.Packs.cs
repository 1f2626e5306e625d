using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using CylaLia.Base;
using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model;
using CylaLia.WMS.API.Services.PickAndPack;

namespace CylaLia.WebAPI.Controllers
{
    /// What the packs API of PickAndPackController.38 uses of its controller: the user's settings, the validator, the current pack,
    /// the answer status and the transaction.
    public partial class PickAndPackController : BaseController
    {
        private GuiEngine guiEngine;
        private PickAndPackValidator validator;
        private HttpStatusCode status = HttpStatusCode.OK;

        protected override void Initialize(HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
            PickAndPackFactory.SetConnection(() => Connection);
        }

        public GuiEngine GuiEngine => guiEngine ?? (guiEngine = new GuiEngine(Connection, UserName));

        public PickAndPackValidator Validator => validator ?? (validator = new PickAndPackValidator(Connection));

        /// The pack being worked on: the request's "packAbsEntry" query value, if any.
        public int? ActualPackIdAbsEntry =>
            int.TryParse(Request.GetQueryNameValuePairs().FirstOrDefault(q => q.Key.Equals("packAbsEntry", StringComparison.InvariantCultureIgnoreCase)).Value, out int entry) ? entry : (int?)null;

        public string UserName => Connection.WMSUserName ?? Connection.UserName;

        public Guid RequestGuid => Request.GetCorrelationId();

        /// The status ResultOrError answers with.
        protected void SetStatus(HttpStatusCode code) => status = code;

        /// The translated message of the key (formatted with args), with the status set.
        protected IHttpActionResult ResultOrError(string messageKey, params object[] args) =>
            ResponseMessage(Request.CreateResponse(status, string.Format(Translator.Translate(messageKey), args)));

        /// The pack as it is after a change.
        private IHttpActionResult PackDetailsModificationResult(int pickListAbsEntry, int packAbsEntry) => Ok(PickAndPackFactory.Get().PackDetailsLoad(pickListAbsEntry, packAbsEntry));

        protected void WithTransaction(Action action) => WithTransaction<object>(() => { action(); return null; });

        /// Runs func in a DI transaction (or in the one already open): committed when it ends, rolled back when it throws.
        protected T WithTransaction<T>(Func<T> func)
        {
            var company = Connection.Company;
            bool own = !company.InTransaction;
            if (own) company.StartTransaction();
            try
            {
                T result = func();
                if (own) company.EndTransaction(BoWfTransOpt.wf_Commit);
                return result;
            }
            catch
            {
                if (own && company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_RollBack);
                throw;
            }
        }
    }
}
