// The project's layer over the ERP's DI API: BoSuppLangs, the DI API's values.
namespace CylaLia.BaseLayer.DI
{
    public enum BoSuppLangs
    {
        ln_Null = 0, ln_Hebrew = 1, ln_Spanish_Ar = 2, ln_English = 3, ln_Polish = 5, ln_English_Sg = 6, ln_Spanish_Pa = 7,
        ln_English_Gb = 8, ln_German = 9, ln_Serbian = 10, ln_Danish = 11, ln_Norwegian = 12, ln_Italian = 13, ln_Hungarian = 14,
        ln_Chinese = 15, ln_Dutch = 16, ln_Finnish = 17, ln_Greek = 18, ln_Portuguese = 19, ln_Swedish = 20, ln_French = 22,
        ln_Spanish = 23, ln_Russian = 24, ln_Spanish_La = 25, ln_Czech_Cz = 26, ln_Slovak_Sk = 27
    }
}
