using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace CylaLia.Base.HttpTools
{
    /// Binds a list of bins from the query string: "bins=01x12,01x15" or the name given more than once; null when not given.
    public class BinFormatModelBinder : IModelBinder
    {
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            var values = actionContext.Request.GetQueryNameValuePairs()
                .Where(kv => string.Equals(kv.Key, bindingContext.ModelName, System.StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(kv => kv.Value.Split(','))
                .Select(v => v.Trim()).Where(v => v.Length > 0)
                .Select(v => (object)v).ToList();
            bindingContext.Model = values.Count == 0 ? null : values;
            return true;
        }
    }
}
