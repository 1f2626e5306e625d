/*
 * Answers the time service with DateTime.Now, the machine's local time, not UTC.
 */
using System;

namespace CylaLia.Base.Tools
{
    /// The machine's clock.
    public class WMSSimpleTimeService : ITimeService
    {
        public DateTime GetCurrentTime() => DateTime.Now;
    }
}
