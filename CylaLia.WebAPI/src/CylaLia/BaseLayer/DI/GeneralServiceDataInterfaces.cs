// The project's layer over the ERP's DI API: GeneralServiceDataInterfaces, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum GeneralServiceDataInterfaces
    {
        gsGeneralData, gsGeneralDataParams
    }
}
