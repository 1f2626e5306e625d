using System.Text;
using System.Web.Http;
using Newtonsoft.Json;

namespace CylaLia.Base
{
    /// A JSON answer of any value, with the serializer settings and encoding given.
    public class JsonResult : System.Web.Http.Results.JsonResult<object>
    {
        public JsonResult(object content, JsonSerializerSettings serializerSettings, Encoding encoding, ApiController controller)
            : base(content, serializerSettings, encoding, controller)
        {
        }
    }
}
