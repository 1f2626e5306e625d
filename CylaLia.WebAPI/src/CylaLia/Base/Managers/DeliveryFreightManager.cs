using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Managers
{
    /// The freight of a base document goes with its first delivery (receipt).
    public static class DeliveryFreightManager
    {
        /// No delivery or goods receipt is based on the document yet.
        public static bool IsFirstDelivery(string token, int baseDocEntry, BoObjectTypes baseDocumentType) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<int>("SELECT (SELECT COUNT(*) FROM \"DLN1\" WHERE \"BaseType\" = @p0 AND \"BaseEntry\" = @p1) "
                + "+ (SELECT COUNT(*) FROM \"PDN1\" WHERE \"BaseType\" = @p0 AND \"BaseEntry\" = @p1) FROM \"DUMMY\"", Args((int)baseDocumentType, baseDocEntry)) == 0;
    }
}
