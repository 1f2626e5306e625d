/*
 * Holds one shared instance each of the pre- and post-transaction notice query types in static
 * fields, created with the class and reused by every caller.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.Base.UDF;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Base.SU;
using System.Data.SqlClient;
using CylaLia.Core;
using CylaLia.Core.DI;

namespace CylaLia.WebAPI.Model.Helper
{
    public class QueryTransactionCallProcedure
    {
        public static QueryPostTransactionNotice QueryPostTransactionNotice = new QueryPostTransactionNotice();
        public static QueryPreTransactionNotice QueryPreTransactionNotice = new QueryPreTransactionNotice();
    
    }
}
