using System;
using System.Net;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Settings;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController
    {
        /// The step's answer as JSON: its ResponseData, or for a refusal (BusinessLogicException, ConnectionException) 409 with the
        /// reason in ErrorMessages.
        private IHttpActionResult TransformToJson(Func<ResponseData> step)
        {
            try
            {
                return Ok(step());
            }
            catch (Exception e) when (e is BusinessLogicException || e is ConnectionException)
            {
                return Content(HttpStatusCode.Conflict, new ResponseData { ErrorCode = 1, ObjectId = 1, ErrorMessages = new ErrorMessages { ErrorMessageText = e.Message } });
            }
            finally
            {
                ActivityContext.Current = null;
            }
        }

        /// Makes the caller's connection (the token's, registered by the login after its licence checks) the context of the activity's
        /// step, with the terminal's licence information.
        private void ConnectWithContext(Activity activity, string licenseInfo)
        {
            if (string.IsNullOrWhiteSpace(licenseInfo)) throw new ConnectionException(Localizers.L("ErrLicenseInfoException"));
            ActivityContext.Current = new ActivityContext(Connection, activity, licenseInfo);
        }

        /// Gives the item the container of the document being built when it has none.
        private static void EnsureContainer(BusinessItem item)
        {
            if (item.Container == null) item.Container = new BusinessItemContainer();
        }
    }
}
