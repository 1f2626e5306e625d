/*
 * Checks whether a non-null dynamic value can be read as the given property data type, mostly by
 * parsing its string form.
 */
using System;
using CylaLia.WebAPI.Model.BusinessItem;


namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {
        private bool CheckValueCorrect(dynamic value, PropertyDataType propertyDateType)
        {
            // Null fails for every type, including those with no case below.
            if (ReferenceEquals(value, null)) return false;

            switch (propertyDateType)
            {
                case PropertyDataType.Boolean:
                    return bool.TryParse(value.ToString(), out bool _);

                case PropertyDataType.Date:
                    DateTime date;
                    // Dates must also fall strictly after 1 Jan 1900, so "1899-12-31", and
                    // 1900-01-01 at midnight itself, both fail.
                    bool test = DateTime.TryParse(value.ToString(), out date) && date > new DateTime(1900, 01, 01);
                    return test;

                case PropertyDataType.Double:
                    return double.TryParse(value.ToString(), out double _);

                case PropertyDataType.Integer:
                    return int.TryParse(value.ToString(), out int _);

                case PropertyDataType.String:
                    // An empty string fails here.
                    return !(string.IsNullOrEmpty(value));
            }
            // Any other data type accepts any non-null value.
            return true;

        }

    }
}
