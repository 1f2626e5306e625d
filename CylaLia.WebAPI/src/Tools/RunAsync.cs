using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.ServiceLayer;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Tools
{
    /// Work done after a document was added on the connection, off the request: its serial numbers go to the serialization add-on.
    public static class RunAsync
    {
        /// stockTransfer: post them in the stock transfer form.
        public static void Run(BusinessItem value, WMSConnection conn, bool stockTransfer)
        {
            var sl = ServiceLayerConnection.GetSericeLayerConnection(conn, null);
            int.TryParse(conn.Company.GetNewObjectKey(), out var docEntry);
            var userId = conn.Company.UserSignature;
            if (stockTransfer)
                SerializationExtensions.Manager.PostSerializationDataForST(sl, value, new List<SimpleBusinessItem>(), docEntry, conn.Company.GetNewObjectType(), userId, 0);
            else
                SerializationExtensions.Manager.PostSerializationData(sl, value, new List<SimpleBusinessItem>(), docEntry, conn.Company.GetNewObjectType(), userId);
        }
    }
}
