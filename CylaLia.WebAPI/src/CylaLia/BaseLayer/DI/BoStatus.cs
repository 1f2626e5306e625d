// The project's layer over the ERP's DI API: BoStatus, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BoStatus
    {
        bost_Open = 0, bost_Close = 1, bost_Paid = 2, bost_Delivered = 3
    }
}
