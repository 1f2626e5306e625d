// The project's layer over the ERP's DI API: BoFieldTypes, the DI API's values and a few of its own.
namespace CylaLia.BaseLayer.DI
{
    public enum BoFieldTypes
    {
        db_Alpha = 0, db_Memo = 1, db_Numeric = 2, db_Date = 3, db_Float = 4, ft_AlphaNumeric = 100, ft_Integer = 101,
        ft_Text = 102, ft_Date = 103, ft_Float = 104, ft_ShortNumber = 105, ft_Quantity = 106, ft_Price = 107,
        ft_Rate = 108, ft_Measure = 109, ft_Sum = 110, ft_Percent = 111
    }
}
