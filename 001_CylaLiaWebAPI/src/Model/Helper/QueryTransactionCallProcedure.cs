using CylaLia.BaseLayer.DI;
using CylaLia.Base.UDF;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.DataModels;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.DataModels.BusinessItem;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.Base;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.WorkOrderIssue;
using CylaLia.WebAPI.Model.IO;
using DeepCloner.Core;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.Documents.LoadingPlan;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.SU;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.LoadingPlanLines;
using CylaLia.Base.SU;
using SapSFUtils = CylaLia.BaseLayer.Wrapper.Utils;
using CylaLia.Base.DI;
using CylaLia.Base.Data;
using CylaLia.Base.Table;
using System.Data.SqlClient;
using CylaLia.Base.Platform;
using CylaLia.Core.Utils.Extensions;
using CylaLia.Core;
using CylaLia.Core.DI;
using CylaLia.Core.DI.Database;
using CylaLia.Core.Language;
using CylaLia.Core.Plugin;
using CylaLia.Core.Logger;
using CylaLia.Core.UDF;
using DeepCloner;
using CylaLia.WebAPI.Model.CommonOperation;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.Bin;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.LoadingPlanLines;
using CylaLia.WebAPI.Model.DataModels.BusinessItem.WorkOrderIssue;
using CylaLia.Core.WMS.Procedures;

namespace CylaLia.WebAPI.Model.Helper
{
    /// <summary>
    /// Holds single shared instances of the pre- and post-transaction notice queries for callers to
    /// reuse.
    /// </summary>
    public class QueryTransactionCallProcedure
    {
        /// <summary>
        /// Static and created once per process, so every request uses this same object. The field
        /// is public and writable, and reassigning it changes the instance for all callers.
        /// </summary>
        public static QueryPostTransactionNotice QueryPostTransactionNotice = new QueryPostTransactionNotice();
        public static QueryPreTransactionNotice QueryPreTransactionNotice = new QueryPreTransactionNotice();
    
    }
}
