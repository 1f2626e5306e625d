using System;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.CheckPointValidation.Configuration;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.CheckPointValidation
{
    /// Runs a company's check-point validations (ManagerCheckPointValidationEnabled): the SQL of the point's first column must equal its compare value.
    public class CheckPointValidationManager
    {
        public static CheckPointValidationManager Manager { get; } = new CheckPointValidationManager();

        /// Throws with the query's second column (or a general text) when the validation set for the point fails; gives back the business item.
        public BusinessItem ExecuteValidation(WMSConnection connection, HttpRequestMessage request, TransactionWMS transaction, CheckPointTypeEnum type, object businessItem = null,
            object detail = null, object lineProperties = null, BusinessProperties udf = null, BusinessProperties userFields = null)
        {
            var config = CheckPointValidationConfigReader.Manager;
            var sql = config.ReadValueSQL(connection, transaction, type);
            if (!connection.Config().ReadBoolValue("ManagerCheckPointValidationEnabled") || !config.ReadStatusUseValidation(connection, transaction, type) || sql.Trim().Length == 0)
                return businessItem as BusinessItem;
            var row = connection.ExecuteMultiFieldQuery(SQLTools.Manager.GetSQLQuery(connection, sql, businessItem, detail, lineProperties, udf ?? userFields));
            var result = row.Header.Count > 0 ? Convert.ToString((object)row.Header[0].Value) : "";
            if (!string.Equals(result?.Trim(), config.ReadValueCompare(connection, transaction, type).Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception(row.Header.Count > 1 ? Convert.ToString((object)row.Header[1].Value) : connection.Translator().Translate("Validation failed") + ": " + type);
            return businessItem as BusinessItem;
        }

        /// The point at which a picked line is validated, from the item's management type (B batch, S serial, else none).
        public CheckPointTypeEnum GetCheckPointPickedType(object manageType)
        {
            switch (Convert.ToString(manageType)?.Trim().ToUpperInvariant())
            {
                case "B": case "BN": return CheckPointTypeEnum.BatchSelection;
                case "S": case "SN": return CheckPointTypeEnum.Picked;
                default: return CheckPointTypeEnum.ItemScanned;
            }
        }
    }
}
