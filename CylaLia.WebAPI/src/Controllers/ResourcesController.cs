/*
 * Serves PNG images as Base64 text, looked up by id, to callers without authentication because of
 * AllowAnonymous.
 */
using CylaLia.Base;
using CylaLia.Tools;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [AllowAnonymous]
    public class ResourcesController : BaseController
    {

        [HttpGet]
        [Route("api/resources/images/png/{id}")]
        public string GetImage(string id)
        {
            // The extension is fixed to png regardless of the id.
            string path = FileTools.GetImagePath(id, "png");
            return FileTools.GetFileAsBase64(path);
        }

    }
}
