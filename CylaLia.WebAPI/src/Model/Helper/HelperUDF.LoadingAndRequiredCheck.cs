/*
 * Fills a document's user-defined field (UDF) values from database rows and checks that configured
 * required UDFs are filled. The per-source loaders find the child line whose WMSLineNum matches
 * the UDF set and build a FROM clause from its base document entry and line. LoadDataUDF puts the
 * select list from PreparingArgumentQuery in front of that clause, runs the query and passes the
 * result to LoadUDFValuesToBO. The stock counting loaders take their values from
 * InventoryCountingUDFManager instead and go straight to LoadUDFValuesToBO. The check methods read
 * semicolon-separated required names from custom configuration only when UDFEnableUDFManager is
 * on, and they throw with an inner exception carrying ExceptionUDF.
 */
using System.Linq;
using System.Web;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API.Services.InventoryCounting.UDF;
using NLog.Fluent;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;

using static System.Net.WebRequestMethods;
using CylaLia.Base.UDF;
using Parameters = CylaLia.Core2.DI.Database.ParamBuilder;

namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {

        private static void LoadDataUDFReturn(WMSConnection conn, BusinessItem.BusinessItem value,
            BusinessProperties udf)
        {
            // Only the first child collection is searched, and lines are matched to the UDF set by
            // their WMSLineNum values; when no line matches, nothing is loaded and the UDF values
            // stay as they were.
            var ln = value.Childs[0].Properties.FirstOrDefault(line => line["WMSLineNum"] == udf["WMSLineNum"]);
            if (ln != null)
            {
                // A return is looked up in DLN1 by BaseDocEntry and BaseDocLineNum, as the sales
                // order and invoice loaders are.
                var docEntry = ln.GetValue<int>("BaseDocEntry");
                var lineNum = ln.GetValue<int>("BaseDocLineNum");
                // Both keys go through ParseParameter before they are written into the query text
                // rather than being placed there directly.
                var queryDocEntry = Parameters.ParseParameter(docEntry);
                var queryLineNum = Parameters.ParseParameter(lineNum);
                // The leading space is needed because LoadDataUDF appends this text directly to
                // the select list, giving for example SELECT "U_A" AS "A" FROM "DLN1" WHERE ...
                var query = $" FROM \"DLN1\" WHERE \"DocEntry\" = {queryDocEntry} AND \"LineNum\" = {queryLineNum}";
                LoadDataUDF(conn, value, udf, query, "DLN1");
            }
        }

        private static void LoadDataUDFDeliverySalesOrders(WMSConnection conn, BusinessItem.BusinessItem value,
            BusinessProperties udf)
        {

            // Same lookup as for returns, but the source table is RDR1.
            var ln = value.Childs[0].Properties.FirstOrDefault(line => line["WMSLineNum"] == udf["WMSLineNum"]);
            if (ln != null)
            {
                var docEntry = ln.GetValue<int>("BaseDocEntry");
                var lineNum = ln.GetValue<int>("BaseDocLineNum");
                var queryDocEntry = Parameters.ParseParameter(docEntry);
                var queryLineNum = Parameters.ParseParameter(lineNum);
                var query = $" FROM \"RDR1\" WHERE \"DocEntry\" = {queryDocEntry} AND \"LineNum\" = {queryLineNum}";
                LoadDataUDF(conn, value, udf, query, "RDR1");
            }

        }

        /// <summary>
        /// Same lookup again with INV1; the table name passed on is also the TableID used to find
        /// each field's valid values.
        /// </summary>
        private static void LoadDataUDFDeliveryInvoices(WMSConnection conn, BusinessItem.BusinessItem value,
            BusinessProperties udf)
        {
            var ln = value.Childs[0].Properties.FirstOrDefault(line => line["WMSLineNum"] == udf["WMSLineNum"]);
            if (ln != null)
            {
                var docEntry = ln.GetValue<int>("BaseDocEntry");
                var lineNum = ln.GetValue<int>("BaseDocLineNum");
                var queryDocEntry = Parameters.ParseParameter(docEntry);
                var queryLineNum = Parameters.ParseParameter(lineNum);
                var query = $" FROM \"INV1\" WHERE \"DocEntry\" = {queryDocEntry} AND \"LineNum\" = {queryLineNum}";
                LoadDataUDF(conn, value, udf, query, "INV1");
            }
        }
        /// <summary>
        /// The counting's Code selects the header values, which are then checked against the valid
        /// values defined for table OINC.
        /// </summary>
        private static void LoadDataUDFStockCountingHeaderNew(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            string countingID = value["Code"];
            SimpleBusinessItem udfsFromCountingTemplate = InventoryCountingUDFManager.LoadHeaderUDFToBO(conn, countingID);
            LoadUDFValuesToBO(conn, udf, "OINC", udfsFromCountingTemplate);
        }

        private static void LoadDataUDFStockCountingLineNew(WMSConnection conn, BusinessItem.BusinessItem value, BusinessProperties udf)
        {
            string countingID = value["Code"];
            string itemCode = value["ItemCode"];
            string warehouseCode = value["WhsCode"];
            string binAbsEntry = value["BinAbsEntry"].ToString();
            // Line values are identified by counting, item, warehouse and bin together, and are
            // checked against the valid values defined for table INC1.
            SimpleBusinessItem udfsFromCountingTemplate = InventoryCountingUDFManager.LoadLineUDFToBO(conn, countingID, itemCode, warehouseCode, binAbsEntry);
            LoadUDFValuesToBO(conn, udf, "INC1", udfsFromCountingTemplate);
        }


        private static void LoadDataUDF(WMSConnection conn, BusinessItem.BusinessItem value,
            BusinessProperties udf, string queryFrom, string tableID)
        {
            var query = PreparingArgumentQuery(udf);
            // An empty select list means every UDF is a working parameter, so no query runs and
            // udf keeps its current values.
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            query += queryFrom;

            SimpleBusinessItem item = conn.ExecuteMultiFieldQuery(query);
            LoadUDFValuesToBO(conn, udf, tableID, item);
        }
        private static void LoadUDFValuesToBO(WMSConnection conn, BusinessProperties udf, string tableID, SimpleBusinessItem item)
        {
            foreach (var itm in item.Header)
            {
                // Only result columns whose names match an existing UDF exactly, case included,
                // are copied; any other column in the result is ignored.
                if (udf.Exists(prp => prp.Name.Equals(itm.Name, StringComparison.InvariantCulture)))
                {
                    // The valid values are read with a separate query for each matched column.
                    var validValues = LoadValidValueMD(conn, tableID, itm.Name);
                    if (validValues.Count > 0)
                    {
                        // A value whose text is a key of the list is kept, while any other value
                        // is replaced by an empty string; for example, X becomes an empty string
                        // when the list holds only A and B.
                        if (validValues.ContainsKey(itm.Value?.ToString()))
                        {
                            udf[itm.Name] = itm.Value;
                        }
                        else
                        {
                            udf[itm.Name] = "";
                        }
                    }
                    else
                    {
                        // A field with no valid-values list takes the value unchanged.
                        udf[itm.Name] = itm.Value;
                    }
                }
            }
        }
        private static string PreparingArgumentQuery(BusinessProperties udf)
        {
            var query = "SELECT ";
            var i = 1;
            var udfsCount = udf.Count;
            var isWorkingArguments = false;
            foreach (var prpUDF in udf)
            {
                // Names listed in ListWorkingParameters are left out of the select list.
                if (!UDFConfigReader.ListWorkingParameters.Contains(prpUDF.Name))
                {
                    // Double quotes are doubled so that the name stays inside its quoted
                    // identifier.
                    var fieldName = prpUDF.Name?.Replace("\"", "\"\"");
                    // The comma goes before every field but the first, so skipped working
                    // parameters leave none behind. A name that already starts with U_ is the
                    // column's own name.
                    if (isWorkingArguments)
                        query = $"{query}{", "}";
                    // For the UDFs Color and U_Size this gives SELECT "U_Color" AS "Color",
                    // "U_Size" AS "U_Size". The alias keeps the UDF's own name so that
                    // LoadUDFValuesToBO can match columns back to it.
                    query = $@"{query}""{(fieldName.StartsWith("U_") ? "" : "U_")}{fieldName}"" AS ""{fieldName}""";
                    isWorkingArguments = true;
                }
                i++;
            }

            // If every UDF was skipped, the bare SELECT is discarded, and the empty string tells
            // LoadDataUDF to run nothing.
            if (!isWorkingArguments)
                query = string.Empty;
            return query;
        }
        /// <summary>
        /// Metoda powinna zwrocic liste wartosci dla danego UDF o ile istnieja
        /// </summary>
        /// <param name="conn">Polaczenie do bazy danych</param>
        /// <param name="tableID">Table name</param>
        private static Dictionary<string, string> LoadValidValueMD(WMSConnection conn, string tableID, string fieldID)
        {
            var returnDictionary = new Dictionary<string, string>();
            // Joins the field definitions in CUFD to their value rows in UFD1 by FieldID,
            // restricted to the given alias and table. Single quotes are doubled because both
            // arguments are written straight into the SQL text.
            string query = string.Format(
                @"SELECT T0.""FieldID"", T1.""FldValue"", T1.""Descr"" FROM ""CUFD"" T0
INNER JOIN ""UFD1"" T1 ON T1.""FieldID"" = T0.""FieldID"" 
WHERE T0.""AliasID"" = '{0}'
AND T0.""TableID"" = '{1}'
AND T1. ""TableID"" = '{1}' ", fieldID?.Replace("'", "''"), tableID?.Replace("'", "''"));
            var x = 0;
            var list = conn.ExecuteList(query, ref x);
            if (list.Count != 0)
            {
                foreach (var itm in list)
                {
                    // FldValue becomes the key and Descr the value; Add throws if the query
                    // returns the same FldValue twice.
                    returnDictionary.Add(itm.Header["FldValue"], itm.Header["Descr"]);
                }
            }


            return returnDictionary;
        }

        public void CheckRequiredUDF(WMSConnection connection, UDFConfigReader.ConfigTransactionType configTransactionType, SubBusinessItemContainer line = null
            ,BusinessProperties docUserFields = null)
        {
            if (CustomConfigurationManager.GetReader(connection).ReadBoolValue("UDFEnableUDFManager"))
            {
                var translator = connection.Translator();
                // The configuration entry for the transaction type holds the required names
                // separated by semicolons. Empty entries are dropped, so an empty setting yields
                // no names and nothing is checked.
                var udfs = CustomConfigurationManager.GetReader(connection).ReadValue(UDFConfigReader.Manager.GetConfigTransactionTypeRequired(configTransactionType)).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (udfs.Count() > 0 && !string.IsNullOrEmpty(udfs[0]))
                {
                    // Document-level fields take precedence, and the line's fields are used only
                    // when docUserFields is null.
                    var udfList = docUserFields ?? line.UserFields;
                    if (udfList.Count > 0)
                    {
                        foreach (var reqUDF in udfs)
                        {
                            // Required names are matched to fields without regard to case.
                            var firstUdf = udfList.FirstOrDefault(prp => prp.Name.Equals(reqUDF, StringComparison.InvariantCultureIgnoreCase));
                            if (firstUdf != null)
                            {
                                // A required field that is present but unfilled is named in the
                                // message.
                                if (!CheckIfRequiredFieldIsFilled(firstUdf))
                                    throw new Exception(string.Format(translator.Translate("{0} must be filled"), firstUdf.Name), new Exception(ExceptionUDF));
                            }
                            else
                            {
                                // A required name with no matching field gives the generic message
                                // instead.
                                if (firstUdf == null)
                                    throw new Exception(translator.Translate("UDFs must be filled"), new Exception(ExceptionUDF));
                            }
                               
                        }
                    }
                    else
                    {
                        // An empty field list fails as soon as any name is required.
                        throw new Exception(translator.Translate("UDFs must be filled"), new Exception(ExceptionUDF));
                    }
                }
            }
        }

        public List<string> GetShowUdfInMain(WMSConnection connection, UDFConfigReader.ConfigTransactionType configTransactionType)
        {
            // When the UDF manager is off, no UDFs are shown in the main view and the list is
            // empty.
            if (CustomConfigurationManager.GetReader(connection).ReadBoolValue("UDFEnableUDFManager"))
                return CustomConfigurationManager.GetReader(connection).ReadValue(
                        UDFConfigReader.Manager.GetUDFTransactionConfigTypeShowInMain(configTransactionType.ToString())
                    ).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
            return new List<string>();
        }

        public void CheckRequiredUDFSave(WMSConnection conn, BusinessItem.BusinessItem udfs, string configTransactionType)
        {
            if (CustomConfigurationManager.GetReader(conn).ReadBoolValue("UDFEnableUDFManager"))
            {
                var translator = conn.Translator();
                // The configuration keys are looked up by the transaction type's string name,
                // which is passed in directly rather than as an enum.
                var udfsRequired = CustomConfigurationManager.GetReader(conn).ReadValue(UDFConfigReader.Manager.GetConfigTransactionTypeRequired(configTransactionType)).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var udfShowInMain = CustomConfigurationManager.GetReader(conn).ReadValue(UDFConfigReader.Manager.GetUDFTransactionConfigTypeShowInMain(configTransactionType)).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Required names that are also shown in the main view are left out here; for
                // example, required A;B;C with show-in-main B leaves A and C. This comparison is
                // exact and case-sensitive, unlike the later field lookup.
                var udfsToFilledInMain = udfsRequired.ToList().Where(k => !udfShowInMain.Contains(k)).ToArray();
                if (udfsToFilledInMain.Count() > 0 && !string.IsNullOrEmpty(udfsToFilledInMain[0]))
                {
                    foreach (var reqUDF in udfsToFilledInMain)
                    {
                        // Fields are looked up in the item's header without regard to case, and a
                        // missing required field fails with the generic message.
                        var firstUdf = udfs.Header.FirstOrDefault(prp => prp.Name.Equals(reqUDF, StringComparison.InvariantCultureIgnoreCase));
                        if (firstUdf != null)
                        {
                            if (!CheckIfRequiredFieldIsFilled(firstUdf))
                                throw new Exception(string.Format(translator.Translate("{0} must be filled"), firstUdf.Name), new Exception(ExceptionUDF));
                        }
                        else
                        {
                            if (firstUdf == null)
                                throw new Exception(translator.Translate("UDFs must be filled"), new Exception(ExceptionUDF));
                        }
                    }
                }
            }
        }
    }
}
