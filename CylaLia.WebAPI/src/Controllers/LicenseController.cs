/*
 * Answers a client's license check and serves the server's RSA public key for download. The check
 * looks for a license XML file under the common application data folder, loads it with
 * License.FromXml and the verifier key, and then looks for the caller's hardware key among the
 * license's terminal keys. It answers 200 "Trial" for an invalid license that is in its trial
 * period, 200 "Valid license" for a listed terminal, and 403 in the other cases. Each of these
 * answers carries a LicenseInfo header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [Route("api/License")]
    [TimeActionFilter]
    public class LicenseController : CylaLia.Base.BaseController
    {
        [HttpPost]
        public HttpResponseMessage Post(HttpRequestMessage r)
        {
            HttpResponseMessage result = new HttpResponseMessage();
            string license = string.Empty;
            // The client hardware key is read by position: it is the first value of the first
            // header in the request's header collection.
            var values = r.Headers.ToArray()[0].Value;

            var clientHardwareKey = values.ToList().First();

            var licensePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CylaLia" + @"\WebApiClient\License");
            // License.xml is preferred; otherwise the first *.xml file returned by GetFiles is
            // used. If the folder is missing or holds no XML file, license stays the empty string.
            if (System.IO.Directory.Exists(licensePath))
            {
                if (System.IO.File.Exists(licensePath + @"\License.xml"))
                {
                    license = System.IO.Path.Combine(licensePath, System.IO.Path.GetFileName("License.xml"));
                }
                else
                {
                    DirectoryInfo d = new DirectoryInfo(licensePath);
                    var files = d.GetFiles("*.xml");
                    if (files != null && files.Count() > 0)
                        license = System.IO.Path.Combine(licensePath, System.IO.Path.GetFileName(files[0].FullName));
                }
            }
            License cwLicense = License.FromXml(license, SignatureVerifier.key);
            if (!cwLicense.IsValid)
            {
                // An invalid license still gets status 200 when it is in its trial period. The
                // LicenseInfo header is added in both cases.
                result = cwLicense.IsTrialPeriod ? base.Request.CreateResponse(HttpStatusCode.OK, "Trial") : base.Request.CreateResponse(HttpStatusCode.Forbidden, "Invalid license");
                result.Headers.Add("LicenseInfo", "Your server does not have a valid license.");
            }
            else
            {
                // Only a hardware key found in TerminalsKey gets the valid response, and its
                // header reports DaysLeft from the license.
                if (cwLicense.TerminalsKey.Contains(clientHardwareKey))
                {
                    result = base.Request.CreateResponse(HttpStatusCode.OK, "Valid license");
                    result.Headers.Add("LicenseInfo", $"License valid for {cwLicense.DaysLeft} days.");
                }
                else
                {
                    result = base.Request.CreateResponse(HttpStatusCode.Forbidden, "Invalid license");
                    result.Headers.Add("LicenseInfo", $"No license for this terminal");
                }
            }
            return result;
        }

        /// <summary>
        /// /api/license/publickey
        /// To download the public key: http://localhost:port/api/license/publickey
        /// </summary>
        /// <returns></returns>
        [Route("api/license/publickey")]
        [HttpGet]
        [AllowAnonymous]
        public IHttpActionResult GetPublicKey()
        {
            string publicKey = CylaLia.Tools.Licensing.RsaEncryption.Instance.PublicKeyString;
            // The public key string is UTF-8 encoded and then Base64 encoded, so a client must
            // decode the Base64 to get the key text back.
            var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(publicKey));
            return Content(HttpStatusCode.OK, data);
        }
    }
}
