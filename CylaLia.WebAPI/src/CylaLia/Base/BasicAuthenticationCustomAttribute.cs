using CylaLia.Tools.Licensing;

namespace CylaLia.Base
{
    /// The document API's authentication: the same check as CTAuthorize (a registered "token", or login credentials in the Authorization header).
    public class BasicAuthenticationCustomAttribute : CTAuthorizeAttribute
    {
    }
}
