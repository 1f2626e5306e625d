/*
 * Provides HTTP endpoints to save, list, fetch and delete barcode decoders and their assignments,
 * and to run decoders or SQL rules against sample input. Almost every action follows the same
 * path: it reads the base controller's Connection, builds a BarcodeDecoderRepository from its
 * Token and IsHana flag, wraps that in a BarcoderService, calls one service method and returns the
 * result with status OK. The controller declares no fields, so each request builds its own
 * repository and service. Decoder results go out as strings serialized with BarcoderJsonSettings,
 * while assignment reads and deletes use ObjectContent with a JsonMediaTypeFormatter.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Barcoder;
using CylaLia.WMS.API.JsonTools;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// Placed on the class, the filter attribute applies to every action below.
    /// </summary>
    [TimeActionFilter]
    public class BarcodeDecoderController : Base.BaseController
    {
        /// <summary>
        /// Accepts GET and PUT with the decoder header taken from the request body.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/Save")]
        public HttpResponseMessage Save([FromBody] WMS.API.Barcoder.BarcodeDecoderHeader value)
        { 
            // The response is filled in step by step, and its status is set only after the
            // content.
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            // The repository gets the session token and the IsHana flag from the current
            // connection; the service only sees the repository.
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token, connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            string code = service.Save(value);
            // A non-empty code returned by the service is copied into value.Code, so the object
            // sent back carries it; a null or empty return leaves Code as the client sent it.
            if (!string.IsNullOrEmpty(code))
                value.Code = code;
            // These settings are shared with the other string-content actions, so decoder and test
            // results all come out in the same JSON shape.
            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(value, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            // The body is JSON text although the header says text/html, as in every action that
            // uses StringContent; clients parse the body as JSON.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Builds a header with only Code set and passes it to service.Delete; the JSON string "OK"
        /// is returned whenever Delete returns without throwing.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/DeleteDecoder")]
        public HttpResponseMessage DeleteDecoder(string Code)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token, connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            service.Delete(new BarcodeDecoderHeader() { Code = Code});

            response.Content = new ObjectContent<string>("OK", new JsonMediaTypeFormatter());

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Serializes the full list from service.GetAll with the shared settings; GET is the only
        /// verb on this route.
        /// </summary>
        [HttpGet]
        [System.Web.Http.Route("api/BarcodeDecoder/GetAllDecoders")]
        public HttpResponseMessage GetAllDecoders()
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana); 
            BarcoderService service = new BarcoderService(DecoderRepository);
            List<BarcodeDecoderHeader> decoders = service.GetAll();

            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(decoders, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
 

        /// <summary>
        /// Looks up one decoder by Code and serializes it as it is; a null result makes JsonConvert
        /// write the text null.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/GetDecoder")]
        public HttpResponseMessage GetDecoder(string Code)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            BarcodeDecoderHeader decoder = service.GetDecoderHeader(Code);

            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(decoder, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        /// <summary>
        /// Unlike the CRUD actions, this one also passes base.Decoder to the service, which
        /// Calculate needs to process the barcode with the decoder named by Code.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/RunTest")]
        public HttpResponseMessage RunTest(string Code, string barcode)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoder decoder = base.Decoder;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana);
            // The two-argument constructor is used only by the test actions; the others build the
            // service from the repository alone.
            BarcoderService service = new BarcoderService(DecoderRepository,decoder);
            BarcodeCalculationResult result = service.Calculate(Code, barcode);

            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(result, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        /// <summary>
        /// Like RunTest, but the BusinessItem from the body goes to Calculate as a third argument.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/RunTestWithBusinessItem")]
        public HttpResponseMessage RunTestWithBusinessItem([FromBody] BusinessItem value, string Code, string barcode)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoder decoder = base.Decoder;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository, decoder);
            // Argument order matters: decoder code, then raw barcode, then the business item.
            BarcodeCalculationResult result = service.Calculate(Code, barcode,value);

            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(result, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Works like Save but for an assignment: the code returned by the service, if non-empty,
        /// replaces value.Code before the object is echoed.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/SaveAssignment")]
        public HttpResponseMessage SaveAssignment([FromBody] BarcodeDecoderAssignment value)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);

            string code = service.SaveAssignment(value);
            if (!string.IsNullOrEmpty(code))
                value.Code = code;
            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(value, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Both filter strings go to GetAssignments unchanged.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/GetDecoderAssignments")]
        public HttpResponseMessage GetDecoderAssignments(string transactionFilter, string formIdFilter)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            List<BarcodeDecoderAssignment> assignments = service.GetAssignments(transactionFilter, formIdFilter);

            // Written through JsonMediaTypeFormatter with its defaults rather than
            // BarcoderJsonSettings, so options from those settings do not apply to assignment
            // lists.
            response.Content = new ObjectContent<List<BarcodeDecoderAssignment>>(assignments, new JsonMediaTypeFormatter());

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        /// <summary>
        /// Fetches one assignment by its code and writes it with the default JSON formatter; a null
        /// result is written as is.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/GetDecoderAssignmentByCode")]
        public HttpResponseMessage GetDecoderAssignmentByCode(string assignmentCode)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository =new BarcodeDecoderRepository(connection.Token, connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            BarcodeDecoderAssignment assignment = service.GetAssignmentByCode(assignmentCode);

            response.Content = new ObjectContent<BarcodeDecoderAssignment>(assignment, new JsonMediaTypeFormatter());

            response.StatusCode = HttpStatusCode.OK;
            return response; 
        }

        /// <summary>
        /// Wraps Code in an otherwise empty assignment and passes it to DeletAssignment, then
        /// answers "OK" once that call returns.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/DeleteAssignment")]
        public HttpResponseMessage DeleteAssignment(string Code)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository =new BarcodeDecoderRepository(connection.Token, connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            service.DeletAssignment(new BarcodeDecoderAssignment() { Code = Code });

            response.Content = new ObjectContent<string>("OK", new JsonMediaTypeFormatter());

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        /// <summary>
        /// Passes the BusinessItem from the body, together with WMSTransaction and WMSFormId, to
        /// the service, which returns a CurrentDecoderPlaceholder.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/GetCurrentDecoder")]
        public HttpResponseMessage GetCurrentDecoder([FromBody]BusinessItem value, string WMSTransaction, string WMSFormId)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            BarcodeDecoderRepository DecoderRepository = new BarcodeDecoderRepository(connection.Token,connection.IsHana);
            BarcoderService service = new BarcoderService(DecoderRepository);
            // The parameter order here is item, transaction, form id, matching the service call.
            CurrentDecoderPlaceholder result = service.GetCurrentDecoder(value,WMSTransaction, WMSFormId);

            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            var jsonObject = JsonConvert.SerializeObject(result, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        /// <summary>
        /// Uses no repository or service: the rule object bound from the request runs its own test
        /// query. Web API binds complex types like this from the body even without FromBody.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [System.Web.Http.Route("api/BarcodeDecoder/RunTestQuery")]
        public HttpResponseMessage RunTestQuery(WMS.API.Barcoder.BarcodeSQLRule value)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = base.Connection;
            // The token has to be set before RunTestQuery, because the rule object gets connection
            // data only through this assignment.
            value.Token =connection.Token;
            value.RunTestQuery();
            var jsonSetttings = BarcoderJsonSettings.GetJsonSettings();
            // The same rule object is echoed back, so whatever RunTestQuery stored on it reaches
            // the client.
            var jsonObject = JsonConvert.SerializeObject(value, jsonSetttings);
            response.Content = new StringContent(jsonObject);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
    }
}
