using CylaLia.Base;
using CylaLia.Base.HttpTools;

namespace CylaLia.WebAPI.Controllers
{
    [CylaLia.WebAPI.Model.TimeActionFilter.TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
    }
}
