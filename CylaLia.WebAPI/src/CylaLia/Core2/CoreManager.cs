using CylaLia.Connection;
using CylaLia.WMS.API.BusinessObjects.UDO;

namespace CylaLia.Core2
{
    /// The business objects of the session under a token.
    public static class CoreManager
    {
        /// A new record of the user-defined object udoCode (table @udoCode) on the token's connection.
        public static object GetUDO(string token, string udoCode) => new UserDefinedObject(ConnectionManager.Manager.GetConnection(token), udoCode);
    }
}
