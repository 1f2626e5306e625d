/*
 * A values controller. Its parameterless GET runs a query on the [@CT_NG_CONFIG] table through the
 * manufacturing order provider, then returns a fixed pair of strings; the other actions return
 * constants or do nothing.
 */
using System.Collections.Generic;
using System.Web.Http;
using static CylaLia.WebAPI.AfterStartup;

namespace CylaLia.WebAPI.Controllers
{
    public class ValuesController : ApiController
    {
        // GET api/values
        public IEnumerable<string> Get()
        {
          var list =  _serviceProvider.GetService<CtApiProcessManager>().ManufacturingOrderAPIProvider
                .Components.DoQuery(new PF_WEB_API_R.Components.GenericQuery($@"SELECT * FROM [@CT_NG_CONFIG]"));
            return new string[] { "value1", "value2" };
        }

        // GET api/values/5
        public string Get(int id)
        {
            return "value";
        }

        // POST api/values
        public void Post([FromBody]string value)
        {
        }

        // PUT api/values/5
        public void Put(int id, [FromBody]string value)
        {
        }

        // DELETE api/values/5
        public void Delete(int id)
        {
        }
    }
}
