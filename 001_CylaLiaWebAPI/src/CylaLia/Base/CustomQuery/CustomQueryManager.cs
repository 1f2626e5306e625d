using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.Resources;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.CustomQuery
{
    /// The queries of the transactions: a company's custom query where the manager (ManagerCustomQueryEnabled) and that query are on, else the service's own.
    public class CustomQueryManager
    {
        public static CustomQueryManager Manager { get; } = new CustomQueryManager();

        public bool IsCustomQuery(WMSConnection connection, TransactionWMS documentType, QueryTypeEnum queryType) =>
            connection.Config().ReadBoolValue("ManagerCustomQueryEnabled") && CustomQueryConfigReader.Manager.ReadStatusUseDefaultQueryType(connection, documentType, queryType)
            && CustomQueryConfigReader.Manager.ReadValueSQL(connection, documentType, queryType).Trim().Length > 0;

        /// The query (custom or own) with its placeholders filled from the items, line and user fields. The last flag is the callers' and changes nothing here.
        public string GetQuery(WMSConnection connection, HttpRequestMessage request, TransactionWMS documentType, QueryTypeEnum queryType, object header = null, object lines = null,
            object line = null, BusinessProperties userFields = null, bool isList = false, BusinessProperties CustomQueryCustomParametersContainer = null,
            object pBusinessItem = null, BusinessProperties pUserFields = null)
        {
            var sql = IsCustomQuery(connection, documentType, queryType) ? CustomQueryConfigReader.Manager.ReadValueSQL(connection, documentType, queryType) : QueryResourceManager.GetResource(queryType.ToString());
            return SQLTools.Manager.GetSQLQuery(connection, sql, header ?? pBusinessItem, lines, line, userFields ?? CustomQueryCustomParametersContainer ?? pUserFields);
        }

        /// With a custom query set, whether the scanned value (@ScannerValue) is in the bind field of one of its rows; without one every value passes.
        public bool ValidScannerValue(string value, WMSConnection connection, HttpRequestMessage request, TransactionWMS documentType, QueryTypeEnum queryType, object header = null,
            object lines = null, object line = null, BusinessProperties userFields = null, bool isList = false)
        {
            if (!IsCustomQuery(connection, documentType, queryType)) return true;
            var sql = SQLTools.Manager.GetSQLQuery(connection, CustomQueryConfigReader.Manager.ReadValueSQL(connection, documentType, queryType),
                new Dictionary<string, object> { { "ScannerValue", value } }, header, lines, line, userFields);
            var bindField = GetBindFieldName(connection, documentType, queryType);
            return connection.ExecuteList(sql, out int count).Any(row => string.Equals(Convert.ToString((object)(row.Header.GetProperty(bindField) ?? row.Header.FirstOrDefault())?.Value), value, StringComparison.OrdinalIgnoreCase));
        }

        /// The column of a custom query's rows that holds the value the transaction takes.
        public string GetBindFieldName(WMSConnection connection, TransactionWMS documentType, QueryTypeEnum queryType) => "Code";
    }
}
