// The project's layer over the ERP's DI API: BoItemTreeTypes, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BoItemTreeTypes
    {
        iNotATree = 0, iAssemblyTree = 1, iSalesTree = 2, iParentItemTree = 2, iProductionTree = 3, iTemplateTree = 4, iIngredient = 5
    }
}
