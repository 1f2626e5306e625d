using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Tools;
using NLog;

namespace CylaLia.WebAPI.Controllers
{
    /// What the stock transfer document's convention routes (InventoryTransfersController.StockTransferRoutes) work with: the request's company, API session and warehouse configuration.
    public partial class InventoryTransfersController
    {
        private StockTransferBusinessLogic businessLogic;

        private Logger _Logger => Log;

        /// The request's company; the service's static company is the one last used (CompanyAccessHelper opens fresh connections to it).
        private WMSConnection MyCompany => CompanyAccessHelper.UseAsStaticCompany(Connection);

        private ApiSessionManager MyApi
        {
            get
            {
                SetManagers();
                return SessionManager;
            }
        }

        private ICustomConfigReaderDB MyWhsConfig => CustomConfiguration;

        private StockTransferBusinessLogic BusinessLogic => businessLogic ?? (businessLogic = new StockTransferBusinessLogic(MyCompany));

        /// The operation's result as the reply (200 with the result).
        private Task<IHttpActionResult> WrappedResultActionAsync<T>(T result) => Task.FromResult<IHttpActionResult>(Ok(result));
    }
}
