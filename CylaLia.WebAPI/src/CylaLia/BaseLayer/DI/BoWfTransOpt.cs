// The project's layer over the ERP's DI API: BoWfTransOpt, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BoWfTransOpt
    {
        wf_RollBack = 0, wf_Commit = 1
    }
}
