namespace CylaLia.Base
{
    /// The connections of the logged-in terminals (kept by ConnectionManager, by token); a controller makes one on first use.
    public class ConnectionsRepository
    {
    }
}
