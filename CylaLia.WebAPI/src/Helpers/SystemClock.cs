using System;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Helpers
{
    /// The date documents are posted with when the request gives none: the company database server's date.
    public class SystemClock
    {
        public static SystemClock Instance { get; } = new SystemClock();

        public DateTime Today(WMSConnection server) => server.GetDBDateTime().Date;
    }
}
