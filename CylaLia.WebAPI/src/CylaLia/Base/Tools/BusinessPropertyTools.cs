using System;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Tools
{
    /// Checks on single business properties.
    public static class BusinessPropertyTools
    {
        /// The field carries a value: not null, not blank text, and for a date not the empty date (01.01.0001 / 30.12.1899).
        public static bool FieldIsFilled(BusinessProperty field)
        {
            object value = field.Value;
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                return false;
            if (field.DataType == PropertyDataType.Date)
                return DateTime.TryParse(value.ToString(), out var date) && date != DateTime.MinValue && date != DateTime.FromOADate(0);
            return true;
        }
    }
}
