/*
 * Decides whether a required business property holds a real value, judging emptiness by data type:
 * dates must parse and avoid sentinel values, integers must be nonzero, and other values must be
 * non-null with non-empty text.
 */
using CylaLia.WebAPI.Model.Helper;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {
        private bool CheckIfRequiredFieldIsFilled(BusinessProperty udf)
        {
            bool iscorrect = true;
            if (udf.DataType == PropertyDataType.Date)
            {
                DateTime UDFRequiredvalue = default(DateTime);
                // A failed parse leaves DateTime.MinValue, so unparseable text is rejected by the
                // MinValue check below.
                DateTime.TryParse(udf.Value?.ToString(), out UDFRequiredvalue);
                // FromOADate(0) is the OLE Automation zero date, which is also treated as unset.
                if (udf.Value == null || string.IsNullOrEmpty(udf.Value.ToString()) || false || UDFRequiredvalue.Equals(DateTime.MinValue) || UDFRequiredvalue.Equals(DateTime.FromOADate(0)))
                    iscorrect = false;
                else
                    iscorrect = true;
            }
            // Validating if required UDF have a required value
            else if (udf.DataType == PropertyDataType.Integer || udf.DataType == PropertyDataType.Integer)
            {
                // Zero counts as not filled, so a required integer cannot be 0.
                if (udf.Value == 0)
                    iscorrect = false;
            }
            else if (udf.Value == null || string.IsNullOrEmpty(udf.Value.ToString()))
            {
                iscorrect = false;
            }
            return iscorrect;
        }
    }
}
