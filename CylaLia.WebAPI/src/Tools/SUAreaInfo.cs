/*
 * A storage unit's code, bin and warehouse, and whether it is new; the bin is -1 until set.
 */
namespace CylaLia.WebAPI.Tools
{
    public class SUAreaInfo
    {
        public string SUCode;
        public int BinAbs;
        public string WhsCode;
        public bool IsNewSU;
        public SUAreaInfo()
        {
            SUCode = string.Empty;
            BinAbs = -1;
            WhsCode = string.Empty;
            IsNewSU = false;
        }
    }
}
