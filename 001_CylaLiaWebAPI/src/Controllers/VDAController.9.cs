using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class VDAController : BaseController
    {
    }
}
