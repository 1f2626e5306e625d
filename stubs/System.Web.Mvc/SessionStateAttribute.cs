// Stand-in for ASP.NET MVC's System.Web.Mvc (its package is not served here): the one type the controllers name.
using System.Web.SessionState;

namespace System.Web.Mvc
{
    /// The session-state behaviour a controller asks for; Web API keeps no session state, so it is only recorded.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SessionStateAttribute : Attribute
    {
        public SessionStateAttribute(SessionStateBehavior behavior) { Behavior = behavior; }

        public SessionStateBehavior Behavior { get; }
    }
}
