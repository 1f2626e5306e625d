// The project's layer over the ERP's DI API: BinActionTypeEnum, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BinActionTypeEnum
    {
        batToWarehouse = 1, batFromWarehouse = 2
    }
}
