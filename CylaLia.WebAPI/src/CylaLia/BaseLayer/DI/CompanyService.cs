// The project's layer over the ERP's DI API: CompanyService, passed through to SAPbobsCOM.CompanyService.
namespace CylaLia.BaseLayer.DI
{
    public interface CompanyService : System.IDisposable
    {
        dynamic GetBusinessService(ServiceTypes serviceType);
        GeneralService GetGeneralService(string sServiceCode);
    }
}
