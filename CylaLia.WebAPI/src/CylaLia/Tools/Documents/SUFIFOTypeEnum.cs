using System.ComponentModel;

namespace CylaLia.Tools.Documents
{
    /// The order in which storage units must be taken (first in or first expired first out).
    public enum SUFIFOTypeEnum
    {
        [Description("None")] None,
        [Description("First in, first out")] FIFO,
        [Description("First expired, first out")] FEFO
    }
}
