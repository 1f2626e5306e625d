/*
 * Pairs a bin's BinAbs entry with its warehouse code.
 */
namespace CylaLia.WebAPI.Tools
{
    public class AreaInfo
    {
        public int BinAbs;
        public string WhsCode;
    }
}
