// The project's layer over the ERP's DI API: MultipleCounterRoleEnum, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum MultipleCounterRoleEnum
    {
        mcrRole1 = 1, mcrRole2 = 2, mcrRole3 = 3
    }
}
