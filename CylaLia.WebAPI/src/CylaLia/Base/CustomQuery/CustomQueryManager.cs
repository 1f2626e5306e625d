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
            return SQLTools.Manager.GetSQLQuery(connection, QueryText(connection, documentType, queryType), header ?? pBusinessItem, lines, line, userFields ?? CustomQueryCustomParametersContainer ?? pUserFields);
        }

        private string QueryText(WMSConnection connection, TransactionWMS documentType, QueryTypeEnum queryType, QueryTypeEnum? ownType = null) =>
            IsCustomQuery(connection, documentType, queryType) ? CustomQueryConfigReader.Manager.ReadValueSQL(connection, documentType, queryType) : QueryResourceManager.GetResource((ownType ?? queryType).ToString());

        /// Whether the scanned value (@ScannerValue) is in the bind field of one of the rows of the query GetQuery lists (custom or own; with the manufacturing add-on the own of
        /// ProductionOrder is the add-on's released and started orders, WtrInventoryTransferRequestGetProductionOrder_PF, not GetQuery's ERP ones); a row without a value there
        /// (a warehouse without bins in WarehousesInfo) is read in its first column, a WarehousesInfo row in both (its warehouse's code passes as well as its bin's).
        /// Where the service has no own query of that type every value passes.
        public bool ValidScannerValue(string value, WMSConnection connection, HttpRequestMessage request, TransactionWMS documentType, QueryTypeEnum queryType, object header = null,
            object lines = null, object line = null, BusinessProperties userFields = null, bool isList = false)
        {
            var query = QueryText(connection, documentType, queryType, connection.IsPFInstalled && queryType == QueryTypeEnum.ProductionOrder ? QueryTypeEnum.WtrInventoryTransferRequestGetProductionOrder_PF : queryType);
            if (query.Trim().Length == 0) return true;
            var sql = SQLTools.Manager.GetSQLQuery(connection, query, new Dictionary<string, object> { { "ScannerValue", value } }, header, lines, line, userFields);
            var bindField = GetBindFieldName(connection, documentType, queryType);
            foreach (var row in connection.ExecuteList(sql, out int count))
            {
                var first = Convert.ToString((object)row.Header.FirstOrDefault()?.Value);
                var bound = Convert.ToString((object)row.Header.GetProperty(bindField)?.Value);
                if (string.IsNullOrEmpty(bound)) bound = first;
                if (string.Equals(bound, value, StringComparison.OrdinalIgnoreCase)) return true;
                if (queryType == QueryTypeEnum.WarehousesInfo && string.Equals(first, value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// The columns of the service's own queries that hold the value the transaction takes; a custom query of the type returns it in the same column.
        private static readonly Dictionary<QueryTypeEnum, string> BindFields = new Dictionary<QueryTypeEnum, string>
        {
            { QueryTypeEnum.BatchAndSerialList, "AbsEntry" }, { QueryTypeEnum.BatchSerialInfoInventoryLocationsBN, "AbsEntry" }, { QueryTypeEnum.BatchSerialInfoInventoryLocationsSN, "AbsEntry" },
            { QueryTypeEnum.ProductionOrder, "DocEntry" }, { QueryTypeEnum.ReceiptSerialization, "DocEntry" }, { QueryTypeEnum.ProjectSetting, "PrjCode" }, { QueryTypeEnum.WarehousesInfo, "BinCode" },
            { QueryTypeEnum.SerialNumber, "DistNumber" }, { QueryTypeEnum.ScanningItem, "U_SItemCode" }, { QueryTypeEnum.OPWZ_ItemWithQuantity, "ItemCode" }, { QueryTypeEnum.OWMS_ItemWithQuantity, "ItemCode" }
        };

        /// The column of the query's rows that holds the value the transaction takes ("Code" where the service has no own query of the type).
        public string GetBindFieldName(WMSConnection connection, TransactionWMS documentType, QueryTypeEnum queryType) => BindFields.TryGetValue(queryType, out var bindField) ? bindField : "Code";
    }
}
