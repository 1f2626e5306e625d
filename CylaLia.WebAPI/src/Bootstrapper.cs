/*
 * Builds the shared services once at startup and registers each in RootWorkItem.Services under its
 * interface type, so code that resolves by interface gets these same instances. The SU transaction
 * service has one handler per TransactionWMS kind attached before it is registered.
 */
using CylaLia.Tools.Documents;
using OpenNETCF.IoC;
using System.Web;
using CylaLia.WebAPI.Controllers;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Services.SU;
using CylaLia.WMS.API.BOCache;

namespace CylaLia.WebAPI
{
    static class Bootstrapper
    {
        public static void RegisterServices()
        {
            ISUTransactionRepository suDocRepo = new SUTransactionDictionaryRepository();
            SUTransactionService srv = new SUTransactionService(suDocRepo);
            // Each transaction kind gets its own controller handler, so the service can dispatch
            // SU add or remove work by transaction type.
            srv.RegisterHandler(TransactionWMS.AdHoc, InventoryTransfersController.HandleAdOrRemoveExistingSU);
            srv.RegisterHandler(TransactionWMS.PickAndPack, PickAndPackController.HandleAdOrRemoveExistingSU);
            srv.RegisterHandler(TransactionWMS.Delivery, DeliveriesController.HandleAdOrRemoveExistingSU);
            RootWorkItem.Services.Add(typeof(ISUTransactionService), srv);

            // The BO cache service is built on an in-memory dictionary repository, just as the SU
            // service is above.
            IBOCacheRepository iBOCacheRepository = new BOCacheDictionaryRepository();
            BOCacheService bOCacheService = new BOCacheService(iBOCacheRepository);
            RootWorkItem.Services.Add(typeof(IBOCacheService), bOCacheService);

            // The data layers the inventory transfer document API resolves (IoC).
            RootWorkItem.Services.Add(typeof(DataModel.InventoryTransfer.Interfaces.IDataLayer), new DataModel.InventoryTransfer.Implementation.DataLayer());
            RootWorkItem.Services.Add(typeof(DataModel.Launchpad.Interfaces.IDataLayer), new DataModel.Launchpad.Implementation.DataLayer());
        }
    }
}
