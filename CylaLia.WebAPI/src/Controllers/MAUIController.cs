/*
 * Serves the newest installer package for three client platforms as a file download: .apk files
 * from the Android builds folder, .msi files from the desktop builds folder and .CAB files from
 * the Windows CE builds folder. Each action lists its folder, picks the file whose full path sorts
 * last, reads the whole file into memory and returns it as an attachment. The response carries the
 * file's own name and an octet-stream content type. An empty folder or any exception is answered
 * instead by ResponseTools.GetErrorResponse with a text message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.Core;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class MAUIController : CylaLia.Base.BaseController
    {
        [Route("download/getlatestandroidapp")]
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetLatestAndroidApp()
        {
            // This 200 response is created before the try block, and it is only returned when a
            // file was found and loaded.
            HttpResponseMessage result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            try
            {
                string androidPath = CylaLia.Tools.FileTools.GetAndroidBuildsDirectory();
                string[] files = Directory.GetFiles(androidPath, "*.apk");
                if (files == null || files.Count() == 0)
                    return ResponseTools.GetErrorResponse("No .apk file found");

                // The latest file is chosen by descending string order of the full paths, not by
                // file dates. For example, app_2.apk sorts above app_10.apk because '2' ranks
                // above '1', so app_2.apk is the one served.
                string latestFile = files.OrderByDescending(x => x).FirstOrDefault();
                // The whole package is loaded into a byte array before it is wrapped in a stream,
                // so memory use grows with the file size.
                byte[] fileBytes = File.ReadAllBytes(latestFile);
                MemoryStream stream = new MemoryStream(fileBytes);
                result.Content = new StreamContent(stream);
                // The attachment disposition and its FileName tell the client to save the body
                // under the package's own file name.
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = Path.GetFileName(latestFile);
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            catch (Exception exc)
            {
                // Listing or read errors, such as a missing builds folder, are answered with the
                // exception message through the shared error helper instead of the 200 result.
                return ResponseTools.GetErrorResponse(exc.Message);
            }
            return result;
        }

        [Route("download/getlatestdesktopapp")]
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetLatestDesktopApp()
        {
            HttpResponseMessage result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            try
            {
                string desktopPath = CylaLia.Tools.FileTools.GetDesktopBuildsDirectory();
                // The steps match the Android action; only the folder, the *.msi pattern and the
                // extension named in the error message differ.
                string[] files = Directory.GetFiles(desktopPath, "*.msi");
                if (files == null || files.Count() == 0)
                    return ResponseTools.GetErrorResponse("No .msi file found");

                string latestFile = files.OrderByDescending(x => x).FirstOrDefault();
                byte[] fileBytes = File.ReadAllBytes(latestFile);
                MemoryStream stream = new MemoryStream(fileBytes);
                result.Content = new StreamContent(stream);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = Path.GetFileName(latestFile);
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            catch (Exception exc)
            {
                return ResponseTools.GetErrorResponse(exc.Message);
            }
            return result;
        }

        [Route("download/getlatestceapp")]
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetLatestCEApp()
        {
            HttpResponseMessage result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            try
            {
                string wince = CylaLia.Tools.FileTools.GetWinCEBuildsDirectory();
                // The pattern is *.CAB; on Windows file systems the match ignores case, so files
                // ending in .cab are listed too.
                string[] files = Directory.GetFiles(wince, "*.CAB");
                if (files == null || files.Count() == 0)
                    return ResponseTools.GetErrorResponse("No .CAB file found");

                // Selection and response building match the other two actions, so a change to how
                // the latest build is chosen has to be made in all three.
                string latestFile = files.OrderByDescending(x => x).FirstOrDefault();
                byte[] fileBytes = File.ReadAllBytes(latestFile);
                MemoryStream stream = new MemoryStream(fileBytes);
                result.Content = new StreamContent(stream);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = Path.GetFileName(latestFile);
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            catch (Exception exc)
            {
                return ResponseTools.GetErrorResponse(exc.Message);
            }
            return result;
        }
    }
}
