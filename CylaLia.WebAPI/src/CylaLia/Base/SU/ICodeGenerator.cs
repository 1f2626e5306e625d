using CylaLia.Connection;

namespace CylaLia.Base.SU
{
    /// Gives the next free code of a table of the WMS.
    public interface ICodeGenerator
    {
        string GetNextCode(WMSConnection conn);
    }
}
