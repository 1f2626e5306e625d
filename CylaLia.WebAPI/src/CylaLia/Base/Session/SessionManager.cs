/*
 * Maps client tokens to sessions in a thread-safe dictionary: CreateSession replaces any session
 * already under that token, and Get returns null for a null or unknown token.
 */
using System.Collections.Concurrent;

namespace CylaLia.Base.Session
{
    /// The sessions of one company database, by client token.
    public class SessionManager
    {
        private readonly ConcurrentDictionary<string, WMSSession> sessions = new ConcurrentDictionary<string, WMSSession>();

        public WMSSession Get(string token) => token != null && sessions.TryGetValue(token, out var s) ? s : null;
        public WMSSession CreateSession(string token) => sessions[token] = new WMSSession(token);
        public void RemoveSession(string token) => sessions.TryRemove(token, out _);
    }
}
