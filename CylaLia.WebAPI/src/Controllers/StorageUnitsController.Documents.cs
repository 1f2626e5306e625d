using CylaLia.Base;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController
    {
        /// What a request asks to be done with the storage units it gives (also kept in their header ActionType): added (1) or
        /// updated (2).
        public enum ActionType
        {
            bo_ADD = 1,
            bo_UPDATE = 2
        }

        /// Serialises the storage unit adds of all requests.
        private static readonly object lockObject = new object();

        /// The user's company connection.
        private WMSConnection UserConnection => Connection;

        /// Refuses the request when the storage unit of the number was not found.
        private static void DeclareExceptionIfSUNotExist(object su, string unitNum)
        {
            if (su == null) throw new HttpException($"The Storage Unit {unitNum} doesn't exist.");
        }
    }
}
