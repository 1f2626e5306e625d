/*
 * Receives diagnostics from clients in two ways: a PUT of raw text, which is written to the trace
 * log, and a multipart upload of a log file, which is moved into a per-client folder named after
 * the submitted hardware key. The upload is first spooled into the temp folder by
 * MultipartFormDataStreamProvider. Its target path is then resolved and checked with
 * IsInsideFolder, and the temp file is moved, replacing any earlier file of the same name. Both
 * endpoints answer 200; upload failures are only logged, and the response body is left empty.
 */
using System;
using System.Web.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools;
using CylaLia.WebAPI.Model;
using NLog;
using System.IO;
using System.Threading.Tasks;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class LogController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [AllowAnonymous]
        [Route("api/LogMessage")]
        public HttpResponseMessage Post(HttpRequestMessage msg)
        {
            HttpResponseMessage reply = new HttpResponseMessage();
            // The body is read synchronously by blocking on .Result, and the reply carries no
            // content.
            var body = msg.Content.ReadAsStringAsync().Result;
            _log.Trace(body);

            return reply;
        }

        [HttpPost]
        [Route("api/log/savelog")]
        [AllowAnonymous]
        public async Task<IHttpActionResult> SaveLog()
        {
            string result = string.Empty;
            string tmpfolder = Path.GetTempPath();
            var streamProvider = new MultipartFormDataStreamProvider(tmpfolder);

            try
            {
                await Request.Content.ReadAsMultipartAsync(streamProvider);

                // Path.GetFileName keeps only the last segment of both the hardwareKey form field
                // and the uploaded file name, so "..\x\abc" becomes "abc". The quotes around the
                // Content-Disposition file name are trimmed first. Only the first form value and
                // the first uploaded file are used.
                string clientHardwareKey = Path.GetFileName(streamProvider.FormData.GetValues("hardwareKey")[0]);
                string fileName = Path.GetFileName(streamProvider.FileData[0].Headers.ContentDisposition.FileName.Trim('"'));

                string wmsServerLogFolder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CylaLia\CylaLia WMS\Server\Logs\ClientLogs"));
                string currentClientLogFolder = Path.GetFullPath(Path.Combine(wmsServerLogFolder, clientHardwareKey));

                string source = streamProvider.FileData[0].LocalFileName;
                string destination = Path.GetFullPath(Path.Combine(currentClientLogFolder, fileName));

                // Both resolved paths are checked: the client folder must be the log root or lie
                // below it, and the destination must lie strictly inside the client folder. An
                // empty hardware key resolves to the root itself, which allowSame accepts.
                if (!IsInsideFolder(wmsServerLogFolder, currentClientLogFolder, true) || !IsInsideFolder(currentClientLogFolder, destination, false))
                {
                    throw new ArgumentException($"Invalid log file location '{destination}'");
                }

                if (!Directory.Exists(currentClientLogFolder))
                {
                    Directory.CreateDirectory(currentClientLogFolder);
                }

                // File.Move throws when the destination already exists, so an earlier upload with
                // the same name is deleted first.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }

                File.Move(source, destination);

                string message = $"File saved '{destination}'";
                result = message;
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected path, ends up here. The result stays empty,
                // and the client still receives 200.
                _log.Error(ex);
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = Request,
                Content = new StringContent(result)                
            };
            return ResponseMessage(response);
        }

        /// <summary>
        /// Compares without regard to case, after trimming trailing separators from the base. With
        /// base C:\Logs, the path C:\Logs\A\f.txt passes, and C:\LogsX\f.txt fails because a
        /// separator is appended to the root before StartsWith. C:\Logs itself passes only when
        /// allowSame is true.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path, bool allowSame)
        {
            string root = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (allowSame && string.Equals(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        
        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules","SA1600:ElementsMustBeDocumented", Justification="Reviewed. Suppression is OK here.")]
        private static Logger _log = NLog.LogManager.GetLogger("ClientBenchmark");
    }
}
