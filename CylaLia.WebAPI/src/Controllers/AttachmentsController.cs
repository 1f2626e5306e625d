/*
 * Accepts a multipart upload, lets the Web API stream provider write the parts into the system
 * temp folder, then renames the first file part to the client's file name in that folder and
 * returns the full path as the response body. The request thread blocks on the asynchronous read,
 * so the path is known before the response is built. Requests that aren't multipart get 406.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using System.IO;

namespace CylaLia.WebAPI.Controllers
{
    public class AttachmentsController : BaseController
    {
        [HttpPost]
        [Route("api/attachments/loafile")]
        public IHttpActionResult LoadAttachment()
        {
            // "Error" stays the response body unless the move below completes.
            string result = "Error";
            if (Request.Content.IsMimeMultipartContent())
            {
                string tmpfolder = System.IO.Path.GetTempPath();
        
                var streamProvider = new MultipartFormDataStreamProvider(tmpfolder);
                var task = Request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(t =>
                {
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        throw new HttpResponseException(HttpStatusCode.InternalServerError);
                    }

                    var provider = t.Result;
                    string filePath = provider.FileData[0].LocalFileName;
                    // After the quotes are trimmed, GetFileName drops any directory part of the
                    // client's name, so "docs\a.pdf" becomes "a.pdf".
                    string filename = System.IO.Path.GetFileName(  provider.FileData[0].Headers.ContentDisposition.FileName.Trim('\"') );
                    filename = System.IO.Path.Combine(tmpfolder, filename);
                    try
                    {
                        // An existing file with the same name is removed first because File.Move
                        // fails when the destination exists.
                        if (System.IO.File.Exists(filename))
                            System.IO.File.Delete(filename);
                        System.IO.File.Move(filePath, filename);
                        result = filename;
                    }
                    finally
                    {
                    }
                });
                // Blocks until the continuation has run, so result is assigned before the return
                // below reads it.
                task.Wait();
            }
            else
            {
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotAcceptable, "This request is not properly formatted"));
            }

            return Content(HttpStatusCode.OK, result);
        }    
    }
}
