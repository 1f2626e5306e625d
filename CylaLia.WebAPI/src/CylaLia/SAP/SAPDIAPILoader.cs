// The loader of the ERP's DI API (SAPbobsCOM) for the base layer; the DI API assembly is referenced, so there is nothing more to load.
namespace CylaLia.SAP
{
    public class SAPDIAPILoader
    {
    }
}
