using System;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.Base.UDF
{
    /// Checks user-field values against the valid values their definitions list (UFD1).
    public class UDFChecking
    {
        public static UDFChecking Manager { get; } = new UDFChecking();

        /// Checks the user fields of an item being saved: its UserFields and the header values its business object marks as user fields (a UDF step's).
        public void CheckingValidData(WMSConnection conn, BusinessItemBase item) => ValidatingUDFData(conn, default(UDFConfigReader.ConfigTransactionType), new BusinessProperties(item.UserFields.Concat(item.Header.Where(pr =>
            (item as BusinessItem)?.BusinessObject?.Header.Any(boP => boP.Name.Equals(pr.Name, StringComparison.InvariantCultureIgnoreCase) && boP.IsUdf) == true))));

        /// Throws for the first filled field whose value is not one of its field's valid values (fields without a list take any value).
        public void ValidatingUDFData(WMSConnection conn, UDFConfigReader.ConfigTransactionType type, BusinessProperties userFields)
        {
            foreach (var field in userFields ?? new BusinessProperties())
            {
                var value = Convert.ToString((object)field.Value);
                if (string.IsNullOrEmpty(value)) continue;
                var valid = conn.ExecuteList("SELECT T1.\"FldValue\" FROM \"CUFD\" T0 INNER JOIN \"UFD1\" T1 ON T0.\"TableID\" = T1.\"TableID\" AND T0.\"FieldID\" = T1.\"FieldID\" WHERE T0.\"AliasID\" = @p0",
                    WMSConnection.Args(field.Name.StartsWith("U_") ? field.Name.Substring(2) : field.Name), out int count);
                if (count > 0 && !valid.Any(v => string.Equals(v.Header.GetValue<string>("FldValue"), value, StringComparison.OrdinalIgnoreCase)))
                    throw new Exception(string.Format(conn.Translator().Translate("Value '{0}' is not valid for field {1}"), value, field.Name));
            }
        }
    }
}
