// Stand-in for Microsoft.Owin.Hosting (not served): an HttpListener host that runs the Startup class's pipeline.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// This stub offers only Urls. The library's StartOptions also has settings such as Port,
    /// AppStartup and ServerFactory.
    /// </summary>
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(StartOptions options) where TStartup : new()
        {
            var app = new AppBuilder();
            var startup = new TStartup();
            try { typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app }); }
            catch
            {
                // A failed start stops what the pipeline already started (Hangfire's server), as the host's disposal would.
                StopStarted(app);
                throw;
            }
            var listener = new HttpListener();
            foreach (var url in options.Urls) listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(() => Serve(listener, app));
            return new Host(listener, app);
        }

        /// The host's disposal (OWIN's host.OnAppDisposing): stops listening, then what the pipeline started (Hangfire's server).
        private sealed class Host : IDisposable
        {
            private readonly HttpListener listener;
            private readonly AppBuilder app;
            public Host(HttpListener listener, AppBuilder app) { this.listener = listener; this.app = app; }

            public void Dispose()
            {
                listener.Close();
                StopStarted(app);
            }
        }

        /// Stops what the pipeline started (Hangfire's server).
        private static void StopStarted(AppBuilder app)
        {
            foreach (var started in app.Properties.Values.OfType<IDisposable>()) started.Dispose();
        }

        private static async Task Serve(HttpListener listener, AppBuilder app)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context, app));
            }
        }

        private static async Task Answer(HttpListenerContext context, AppBuilder app)
        {
            var rq = context.Request;
            var rs = context.Response;
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(rq.HttpMethod), rq.Url);
                if (rq.HasEntityBody)
                {
                    var body = new MemoryStream();
                    await rq.InputStream.CopyToAsync(body);
                    request.Content = new ByteArrayContent(body.ToArray());
                }
                foreach (string name in rq.Headers)
                    if (!request.Headers.TryAddWithoutValidation(name, rq.Headers.GetValues(name)) && request.Content != null)
                        request.Content.Headers.TryAddWithoutValidation(name, rq.Headers.GetValues(name));
                // Each request reaches the pipeline as an HttpRequestMessage with its body read
                // fully into memory. Katana instead passes an OWIN environment dictionary that
                // carries the body as a stream.
                var response = await app.Invoke(request, CancellationToken.None);
                rs.StatusCode = (int)response.StatusCode;
                if (response.ReasonPhrase != null) rs.StatusDescription = response.ReasonPhrase;
                var headers = response.Headers.AsEnumerable();
                if (response.Content != null) headers = headers.Concat(response.Content.Headers);
                foreach (var header in headers)
                    if (header.Key != "Content-Length" && header.Key != "Content-Type") rs.Headers[header.Key] = string.Join(",", header.Value);
                if (response.Content != null)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    if (response.Content.Headers.ContentType != null) rs.ContentType = response.Content.Headers.ContentType.ToString();
                    rs.ContentLength64 = bytes.Length;
                    await rs.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                rs.StatusCode = 500;
                Console.WriteLine(ex);
            }
            finally
            {
                rs.Close();
            }
        }
    }
}
