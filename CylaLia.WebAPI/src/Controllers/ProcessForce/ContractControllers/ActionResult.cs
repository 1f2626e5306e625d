using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Core2.Messages;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json.Linq;

namespace CylaLia.WebAPI.Controllers.ProcessForce.ContractControllers
{
    /// The answer to a call of the add-on's web API, in the shape of its request: {"Data": ..., "BusinessProperties": ...}, and when
    /// IncludeProperty names a property of IncludeObject, that property's value under its name.
    public class ActionResult
    {
        private readonly HttpRequestMessage request;
        private readonly HttpResponseMessage response;

        public ActionResult(HttpRequestMessage request, HttpResponseMessage response)
        {
            this.request = request;
            this.response = response;
        }

        public string IncludeProperty { get; set; }
        public object IncludeObject { get; set; }

        public HttpResponseMessage GetResult(object data, BusinessProperties businessProperties)
        {
            var answer = new JObject { ["Data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data), ["BusinessProperties"] = JToken.FromObject(businessProperties) };
            if (!string.IsNullOrEmpty(IncludeProperty) && IncludeObject != null)
                answer[IncludeProperty] = JObject.FromObject(IncludeObject)[IncludeProperty];
            return Answer(HttpStatusCode.OK, answer);
        }

        /// 400 with the inputs that failed ({"Errors": [{Object, Source, Message}]}).
        public HttpResponseMessage GetErrorResult(IEnumerable errors) =>
            Answer(HttpStatusCode.BadRequest, new JObject { ["Errors"] = JToken.FromObject(errors.Cast<object>().Select(e => JObject.FromObject(e).ToObject<ErrorMessage>())) });

        private HttpResponseMessage Answer(HttpStatusCode status, JObject content)
        {
            response.StatusCode = status;
            response.Content = new StringContent(content.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");
            response.RequestMessage = request;
            return response;
        }
    }
}
