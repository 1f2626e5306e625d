// The project's layer over the ERP's DI API: BoYesNoEnum, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BoYesNoEnum
    {
        tNO = 0, tYES = 1
    }
}
