// The project's base layer: which loader gives it the ERP's DI API.
namespace CylaLia.BaseLayer
{
    public static class CylaLiaBaseLayer
    {
        public static CylaLia.SAP.SAPDIAPILoader Loader { get; set; }
    }
}
