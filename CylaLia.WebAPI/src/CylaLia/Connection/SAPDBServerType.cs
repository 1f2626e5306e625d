/*
 * WMSConnection.ServerType gives dst_HANADB for HANA and dst_POSTGRESQL otherwise.
 */
namespace CylaLia.Connection
{
    public enum SAPDBServerType
    {
        dst_MSSQL2017,
        dst_HANADB,
        dst_POSTGRESQL
    }
}
