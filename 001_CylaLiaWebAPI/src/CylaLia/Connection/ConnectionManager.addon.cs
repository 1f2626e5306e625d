using System.Linq;

namespace CylaLia.Connection
{
    public partial class ConnectionManager
    {
        /// The connection of the terminal served last: the authorization of each request marks its token used (Get).
        public WMSConnection LastUsedConnection
        {
            get
            {
                lock (byToken)
                    return byToken.Values.OrderByDescending(d => d.LastUsed).FirstOrDefault()?.Connection;
            }
        }
    }
}
