/*
 * Takes the session copy of a PUT business item and saves it only when its first child has a
 * property marked finished.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        [Route("api/packaging/savelist")]
        [HttpPut]
        public IHttpActionResult SaveSUList(BusinessItem bi)
        {
            bi = GetBusinessItemFromSession(bi);
            // Only the first child is checked, and one matching property is enough.
            if (bi.Childs[0].Properties.Where(pr =>
            {
               var highlight = pr.Properties.FirstOrDefault(p => p.Name == "Highlighted");
               // Matches a Highlighted value starting with "finished" in any letter case.
               return highlight.Value.ToString().StartsWith("finished", StringComparison.InvariantCultureIgnoreCase);
          }).Count() > 0)
            {
                SaveSUListToDB(bi);
            }
            // Returns 204 whether or not anything was saved.
            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
