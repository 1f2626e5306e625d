/*
 * Shared helpers for controllers that handle business documents, reached through one lazily
 * created Common instance. IsBasedOn and HasSubstituties inspect a business item; the latter runs
 * a configured substitutes query on the connection. GenerateAdditionalBatchDetails starts
 * ProcessForce follow-up work for a saved document unless a background job is enabled to do it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;

using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.SAP;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WMS.API.AppEngine;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static CylaLia.Base.Extensions.ConnectionExtensions;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.UI;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.WMSConfiguration;
using NLog;
using System.Reflection.Emit;
using CylaLia.WebAPI.Model.BO;
using static CylaLia.Base.Extensions.StringExtensions;
using static CylaLia.Base.Extensions.Warehouse.WarehouseExtensions;
using CylaLia.ProcessForce.API;
using static CylaLia.WMS.API.AppEngine.AEPluginManager;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {

        public partial class Common
        {
            static ControllerTools.Common _manager = null;
            /// <summary>
            /// Created on first access and then reused, so every caller gets the same instance.
            /// </summary>
            public static ControllerTools.Common Manager
            {
                get
                {
                    if (_manager == null) _manager = new Common();
                    return _manager;
                }
            }

            /// <summary>
            /// True only when the header has a BaseDocEntry field (name matched case-insensitively)
            /// whose value is not "-1"; e.g. a value of 42 gives true, while -1 or no such field
            /// gives false.
            /// </summary>
            public bool IsBasedOn(BusinessItem value) => value.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry"))
                && Convert.ToString(value["BaseDocEntry"]).Equals("-1", StringComparison.InvariantCultureIgnoreCase) == false;

            public bool HasSubstituties(BusinessItem parent, BusinessItem value, WMSConnection conn, TransactionWMS transactionWMS, HttpRequestMessage request)
            {
                string query = CustomQueryManager.Manager.GetQuery(conn, request, transactionWMS, QueryTypeEnum.Substituties, parent, value);
                int rowCount = 0;
                var list = conn.ExecuteList(query, ref rowCount);
                // True when at least one query row has a U_SItemCode that matches no ItemCode
                // among the properties of the parent's first child, so parent.Childs must hold an
                // entry; e.g. rows A and B against a child holding only A give true, and an empty
                // result gives false.
                return !list.All(k => parent.Childs[0].Properties.Any(p => p.GetValue<string>("ItemCode").EqualsICIC(k.Header.GetValue<string>("U_SItemCode"))));
            }

            public void GenerateAdditionalBatchDetails(WMSConnection conn, string docEntry, int objectType)
            {
                // Nothing is generated when ProcessForce is not installed.
                if (conn.IsPFInstalled == false) return;
                try
                {
                    // Unless the job is reported enabled, the details are generated right away;
                    // otherwise only a trace is written. A non-numeric docEntry makes int.Parse
                    // throw, and the catch logs it.
                    if (true != AEPluginManager.IsJobEnabled(conn.Token, "ProcessForce", $"AdditionalBatchDetailsCreatorEB"))
                    {
                        _log.Trace("Synchronize GenerateAdditionalBatchDetails with task");
                        (conn.PFCompany as IProcessForceCompany).GenerateAdditionalBatchDetails(int.Parse(docEntry), objectType);
                    }
                    else
                        _log.Trace("Synchronize GenerateAdditionalBatchDetails with job");
                }
                catch (Exception ex)
                {
                    _log.Error(ex, ex.Message);
                }
                // This is a separate try block, so a failure above still lets QC test documents be
                // generated; errors in either step are logged, not rethrown.
                try
                {
                    if (true != AEPluginManager.IsJobEnabled(conn.Token, "ProcessForce", $"QCTestDocumentsGeneratorJob"))
                    {
                        _log.Trace("Synchronize PFGenerateQCTestDocuments with task");
                        conn.PFGenerateQCTestDocuments(objectType.ToString(), int.Parse(docEntry));
                    }
                    else
                        _log.Trace("Synchronize PFGenerateQCTestDocuments with job");
                }
                catch (Exception ex)
                {
                    _log.Error(ex, ex.Message);
                }
            }
        }

    }
}
