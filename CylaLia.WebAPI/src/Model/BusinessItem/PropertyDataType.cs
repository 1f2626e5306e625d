namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The kind of value a BusinessProperty holds; the several spellings are the names the callers use.
    public enum PropertyDataType
    {
        String = 0, STRING = 0, StringValue = 0, Text = 0, otString = 0, Alphanumeric = 0,
        Integer = 1, INTEGER = 1, Int = 1, ndtInt32 = 1, dtInt = 1, IntegerOrEmpty = 1,
        pdtLong = 2,
        Double = 3, DoubleValue = 3, Float = 3, Decimal = 3, Numeric = 3, NumericValue = 3, Number = 3,
        Date = 4, pdtDate = 4, dtDate = 4,
        Boolean = 5, Bool = 5, pdtBool = 5
    }
}
