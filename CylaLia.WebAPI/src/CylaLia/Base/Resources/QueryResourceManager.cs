using System.IO;

namespace CylaLia.Base.Resources
{
    /// The service's own named queries: the files Queries/<name>.sql beside this class, built in as resources.
    public static class QueryResourceManager
    {
        /// The query text of that name, "" when there is none.
        public static string GetResource(string name)
        {
            using (var stream = typeof(QueryResourceManager).Assembly.GetManifestResourceStream("CylaLia.Base.Resources.Queries." + name + ".sql"))
                return stream == null ? "" : new StreamReader(stream).ReadToEnd();
        }
    }
}
