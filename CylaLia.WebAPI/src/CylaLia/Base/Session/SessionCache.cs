namespace CylaLia.Base.Session
{
    /// Keeps the last result of each kind in the terminal's session (none without a session).
    public class SessionCache
    {
        private readonly WMSSession session;

        public SessionCache(WMSSession session) { this.session = session; }

        public void SaveToCache<T>(T value) => session?.Set(typeof(T).FullName, value);
    }
}
