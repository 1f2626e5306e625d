// Stand-in for Microsoft.Owin.StaticFiles and Microsoft.Owin.FileSystems (not served): files from a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;

namespace Microsoft.Owin.FileSystems
{
    public interface IFileSystem
    {
        bool TryGetFileInfo(string subpath, out string physicalPath);
    }

    public class PhysicalFileSystem : IFileSystem
    {
        private readonly string root;
        public PhysicalFileSystem(string root) { this.root = Path.GetFullPath(root); }

        public bool TryGetFileInfo(string subpath, out string physicalPath)
        {
            physicalPath = Path.GetFullPath(Path.Combine(root, subpath.TrimStart('/')));
            return physicalPath.StartsWith(root, StringComparison.Ordinal) && File.Exists(physicalPath);
        }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public class DefaultFilesOptions
    {
        public IList<string> DefaultFileNames { get; set; } = new List<string> { "index.html" };
        public IFileSystem FileSystem { get; set; }
    }

    public class StaticFileOptions
    {
        public bool ServeUnknownFileTypes { get; set; }
        public IFileSystem FileSystem { get; set; }
    }
}

namespace Owin
{
    public static class StaticFilesExtensions
    {
        /// A request for a folder is rewritten to its first default file that exists.
        public static IAppBuilder UseDefaultFiles(this IAppBuilder builder, DefaultFilesOptions options)
        {
            return builder.Use(new Middleware((request, token) =>
            {
                var path = request.RequestUri.AbsolutePath;
                if (request.Method == HttpMethod.Get && path.EndsWith("/") && options.FileSystem != null)
                    foreach (var name in options.DefaultFileNames)
                        if (options.FileSystem.TryGetFileInfo(path + name, out _))
                        {
                            // Only a path that ends in a slash is rewritten; Katana redirects a
                            // folder request without the slash, and this stub passes such a
                            // request on untouched.
                            request.RequestUri = new UriBuilder(request.RequestUri) { Path = path + name }.Uri;
                            break;
                        }
                return Task.FromResult<HttpResponseMessage>(null);
            }));
        }

        public static IAppBuilder UseStaticFiles(this IAppBuilder builder, StaticFileOptions options)
        {
            return builder.Use(new Middleware((request, token) =>
            {
                HttpResponseMessage response = null;
                var path = Uri.UnescapeDataString(request.RequestUri.AbsolutePath);
                if ((request.Method == HttpMethod.Get || request.Method == HttpMethod.Head) && options.FileSystem != null
                    && options.FileSystem.TryGetFileInfo(path, out var file))
                {
                    var mime = MimeMapping.GetMimeMapping(file);
                    if (options.ServeUnknownFileTypes || mime != "application/octet-stream")
                    {
                        // The whole file is read into memory and sent with no ETag, Last-Modified
                        // or range handling, all of which Katana's static file middleware
                        // provides.
                        response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)), RequestMessage = request };
                        response.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
                    }
                }
                return Task.FromResult(response);
            }));
        }
    }
}
