// The project's layer over the ERP's DI API: BoDocSpecialLineType, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BoDocSpecialLineType
    {
        dslt_Text = 0, dslt_Subtotal = 1
    }
}
