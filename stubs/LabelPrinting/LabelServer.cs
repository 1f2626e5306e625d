// Stand-in for the label printing server (CTLabel, not to be had): answers its web API on a local address with HttpListener;
// its printers are the names it is given (the server's own settings), and a print request is queued for its printer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLia.LabelPrinting.Server
{
    public class LabelServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string[] printers;

        /// The print requests received, in order (the JSON the client posted).
        public ConcurrentQueue<JObject> Requests { get; } = new ConcurrentQueue<JObject>();

        public LabelServer(string address, IEnumerable<string> printers)
        {
            this.printers = printers.ToArray();
            listener.Prefixes.Add(address);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Answer, null); }
            catch (Exception) { return; }
            var path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            string answer = null;
            if (path.EndsWith("api/labelprint/getlicensedprinters"))
                answer = JsonConvert.SerializeObject(printers.ToDictionary(p => p, p => p));
            else if (path.EndsWith("api/labelprint/checkrequeststatus"))
                answer = "\"OK\"";
            else if (path.EndsWith("api/labelprint/insertarequest") && context.Request.HttpMethod == "POST")
            {
                var request = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                if (printers.Contains((string)request["Printer"])) { Requests.Enqueue(request); answer = "\"OK\""; }
            }
            context.Response.StatusCode = answer == null ? 404 : 200;
            var bytes = Encoding.UTF8.GetBytes(answer ?? "");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
