using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.SU
{
    /// What a WMS service call gives back: OK or Error (with the reason), the document it is about (Code, ObjectKey), its values and Response,
    /// the answer as JSON text.
    public class PostResult
    {
        public ResultType Result { get; set; }
        public string Error { get; set; } = "";
        public string Code { get; set; }
        public int ObjectKey { get; set; }
        public dynamic Response { get; set; }
        public BusinessProperties Values { get; set; } = new BusinessProperties();

        public T GetValue<T>(string name) => Values.GetValue<T>(name);

        public static PostResult Failed(string error) => new PostResult { Result = ResultType.Error, Error = error };
    }
}
