/*
 * Moves user-field values between a document line and the "UDFLine_"-prefixed header properties
 * that display them on a main screen. MapUserFieldToMain builds prefixed copies of the line's user
 * fields that the configuration marks for the main screen. MapUdfShowedInMainToUdf sends edited
 * header values back, updating existing user fields or creating them from the table's field
 * definitions. The prefix is the only link between the two sides, so both methods and
 * SUMainUdfManager rely on the same naming.
 */
namespace CylaLia.WebAPI.Tools.UDF
{
    using System.Collections.Generic;
    using System.Linq;

    using CylaLia.Base.Extensions;
    using CylaLia.Base.UDF;
    using CylaLia.Connection;
    using CylaLia.Core2.DI.Setup.UDO.Model;
    using CylaLia.Core2.DI.Tools;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.Helper;

    using BoFieldTypes = CylaLia.BaseLayer.DI.BoFieldTypes;

    /// <summary>
    /// Class UDFControllerTools.
    /// </summary>
    public class UDFControllerTools
    {
        /// <summary>
        /// Maps the user field to main.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <param name="configTransactionType">Type of the configuration transaction.</param>
        /// <param name="listMappedMainUdf">The list mapped main UDF.</param>
        /// <param name="line">The line.</param>
        public static void MapUserFieldToMain(
            WMSConnection conn,
            UDFConfigReader.ConfigTransactionType configTransactionType,
            List<BusinessProperty> listMappedMainUdf,
            SubBusinessItemContainer line)
        {
            // Only names returned by the configuration are copied. For example, with "U_Lot"
            // configured and present on the line, listMappedMainUdf gains "UDFLine_U_Lot" with the
            // line's value, type, format and required flag. Configured names missing from the line
            // are skipped.
            List<string> lstUDF = HelperUDF.Manager.GetShowUdfInMain(conn, configTransactionType);

            lstUDF.ForEach(k =>
            {
                BusinessProperty userfield = line.UserFields.Where(z => z.Name.EqualsICIC(k)).FirstOrDefault();

                if (userfield != null)
                {
                    // The copy is a new property, so assigning its Value does not change the line
                    // until MapUdfShowedInMainToUdf writes it back.
                    listMappedMainUdf.Add(
                        new BusinessProperty
                            {
                                Name = "UDFLine_" + k,
                                Value = userfield.Value,
                                DataType = userfield.DataType,
                                FormatString = userfield.FormatString,
                                Required = userfield.Required
                            });
                }
            });
        }

        /// <summary>
        /// Maps the udf showed in main to udf.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <param name="from">From.</param>
        /// <param name="itm">The itm.</param>
        /// <param name="tableName">Name of the table.</param>
        public static void MapUdfShowedInMainToUdf(WMSConnection conn,BusinessItem from,  SubBusinessItemContainer itm, string tableName)
        {
            // Definitions are fetched from tableName on every call, though they are only used when
            // a header field has no user field on the line yet.
            List<ICustomField> udfs = UDFTools.GetUDFFromSystemTable(conn.Token, tableName);

            foreach (BusinessProperty prp in from.Header.Where(k => k.Name.StartsWith("UDFLine_")))
            {
                var userFieldName = prp.Name.Substring("UDFLine_".Length);
                BusinessProperty udf = itm.UserFields.FirstOrDefault(e => e.Name.EqualsICIC(userFieldName));

                // An existing user field just takes the header value; its type and other settings
                // stay as they were.
                if (udf != null)
                {
                    udf.Value = prp.Value;
                }
                else
                {
                    ICustomField customField =
                        udfs.Where(k => k.GetName().EqualsICIC(userFieldName)).FirstOrDefault();

                    if (customField != null)
                    {
                        var udfProperty = new BusinessProperty();
                        udfProperty.Value = prp.Value;
                        udfProperty.Name = userFieldName;

                        // Same type mapping as SUMainUdfManager.CreateUdfFields: Numeric, Float,
                        // Alpha/Memo and Date become Numeric, Decimal, String and Date, and other
                        // types keep the default.
                        if (customField.GetType() == BoFieldTypes.db_Numeric)
                        {
                            udfProperty.DataType = PropertyDataType.Numeric;
                        }
                        else if (customField.GetType() == BoFieldTypes.db_Float)
                        {
                            udfProperty.DataType = PropertyDataType.Decimal;
                        }
                        else if (customField.GetType() == BoFieldTypes.db_Alpha
                                 || customField.GetType() == BoFieldTypes.db_Memo)
                        {
                            udfProperty.DataType = PropertyDataType.String;
                        }
                        else if (customField.GetType() == BoFieldTypes.db_Date)
                        {
                            udfProperty.DataType = PropertyDataType.Date;
                        }

                        itm.UserFields.Add(udfProperty);
                    }
                }
            }

            // A BnExpDate header value, when present, is added as a Date user field named
            // BnExpDate to from.UserFields, not to itm.
            if (from.Header.Exists(prp => prp.Name.EqualsICIC("BnExpDate")))
            {
                var udfProperty = new BusinessProperty();
                udfProperty.Value = from.Header["BnExpDate"];
                udfProperty.Name = "BnExpDate";
                udfProperty.DataType = PropertyDataType.Date;
                from.UserFields.Add(udfProperty);
            }
        }
    }
}
