using System;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using Force.DeepCloner;

namespace CylaLia.WMS.API.BOCache
{
    /// Keeps the full form of documents on the server (key in header "BOCacheKey"): clients get a copy and send it back; lines sent without sub lines regain the cached ones.
    public class BOCacheService : IBOCacheService
    {
        private const string KeyName = "BOCacheKey";
        private readonly IBOCacheRepository repository;

        public BOCacheService(IBOCacheRepository repository) { this.repository = repository; }

        /// The cached full document with the client's header values; lines the client sent keep their values and regain their cached sub lines.
        public BusinessItem GetCachedBO(BusinessItem bo)
        {
            var cached = bo == null ? null : repository.Get(bo.Header.GetValue<string>(KeyName));
            if (cached == null) return bo;
            var full = cached.DeepClone();
            foreach (var p in bo.Header) full.Header.SetValue(p.Name, (object)p.Value);
            full.UserFields = bo.UserFields;
            full.LicensePlates = bo.LicensePlates;
            for (int g = 0; g < bo.Childs.Count && g < full.Childs.Count; g++)
                foreach (var line in bo.Childs[g].Properties.Where(l => l.SubLines.Count == 0))
                {
                    var old = full.Childs[g].Properties.FirstOrDefault(l => Equals((object)l["WMSLineNum"]?.ToString(), (object)line["WMSLineNum"]?.ToString()));
                    if (old != null) line.SubLines = old.SubLines;
                }
            if (bo.Childs.Count > 0) full.Childs = bo.Childs;
            return full;
        }

        /// The cached document as it was stored (a copy), without the client's values; null when none is cached.
        public BusinessItem GetCachedBORaw(BusinessItem bo) => bo == null ? null : repository.Get(bo.Header.GetValue<string>(KeyName))?.DeepClone();

        public void UpdateBO(BusinessItem bo)
        {
            if (bo == null) return;
            if (string.IsNullOrEmpty(bo.Header.GetValue<string>(KeyName))) bo.Header.SetValue(KeyName, Guid.NewGuid().ToString());
            repository.Set(bo.Header.GetValue<string>(KeyName), bo.DeepClone());
        }

        public BusinessItem ThinnerBO(BusinessItem bo)
        {
            if (bo == null) return null;
            // The copy keeps the lines' sub lines: routes that never read the cache (a receipt's posting after api/dimensions/save) take them from the document sent.
            return bo.DeepClone();
        }
    }
}
