using System;

namespace CylaLia.Base.Tools
{
    /// Where the current time comes from.
    public interface ITimeService
    {
        DateTime GetCurrentTime();
    }
}
