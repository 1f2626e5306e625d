using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        #region public methods        
        /// <summary>
        /// The Method removes SU from the Pick and Pack document after confirmation
        /// </summary>
        /// <param name="items">Two BusinessItems passed in an array. The first one is the Pick and Pack BusinessItem, the second one is the selected SU item</param>
        /// <param name="ignoreQuestion">If false, the confirmation question is returned instead of removing the SU</param>
        /// <returns>It returns the Pick and Pack BusinessItem or the confirmation question</returns>
        /// <response code="200">OK. Returns the Pick and Pack BusinessItem</response>
        /// <response code="500">Internal error during execution</response>
        [HttpPut]
        [Route("api/pickandpack/newsudeletesu")]
        public HttpResponseMessage NewSUDeleteSU([FromBody]BusinessItemPlaceholder items, bool ignoreQuestion = false)
        {
            // The array must hold at least two items: the Pick and Pack document first, the
            // selected SU second. Fewer items throw an index exception.
            BusinessItem pickAndPackBusinessItem = items.BusinessItems[0];
            BusinessItem selectedItem = items.BusinessItems[1];        
            
            CylaLia.Connection.WMSConnection Connection = Request.GetWMSConnection();
            string suCode = selectedItem.GetValue<string>("SUCode");

            // The first call returns only the confirmation question and changes nothing. The
            // client must call again with ignoreQuestion set to true to actually remove the SU.
            if (ignoreQuestion == false)
            {
                string question = string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), suCode);
                string no = Translator.Translate("No");
                string yes = Translator.Translate("Yes");

                return ResponseTools.GetConfirmationResponse(question, yes, no);
            }
            else
            {
                // The match is case-insensitive. FirstOrDefault yields null when the document has
                // no license plate for this SU.
                LicensePlate licensePlate = pickAndPackBusinessItem.LicensePlates.Where(prp => string.Equals(prp["SUCode"], suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                int baseEntry = pickAndPackBusinessItem.Header.GetValue<int>("BaseDocEntry");
                int parentType = pickAndPackBusinessItem.Header.GetValue<int>("BaseDocumentType");
                int entry = pickAndPackBusinessItem.Header.GetValue<int>("PickAbsEntry");

                SUPickAndPackTools tools = new SUPickAndPackTools(base.Connection);
                // The SU is removed in the database before the in-memory document is edited. If
                // this call throws, the returned item still lists the SU.
                tools.RemoveSUsFromPickAndPack(pickAndPackBusinessItem, suCode, entry);

                List<int> lineNumToClearEnabled = new List<int>();
                if(licensePlate != null)
                {
                    // The line numbers are read from the first child of the license plate before
                    // the plate is removed, because they are needed later to clear the enabled
                    // flag.
                    lineNumToClearEnabled.AddRange(licensePlate.Childs[0].Properties.Select(k => k.GetValue<int>("WMSLineNum")).ToList());
                    pickAndPackBusinessItem.LicensePlates.Remove(licensePlate);
                }

                SubBusinessItemContainer suLine = pickAndPackBusinessItem.Childs[0].Properties.Where(l => string.Equals(l["SUCode"], suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                if (suLine != null)
                    pickAndPackBusinessItem.Childs[0].Properties.Remove(suLine);

                pickAndPackBusinessItem.Header["EnableArea"] = false;
                pickAndPackBusinessItem.Header["AreaInfo"] = string.Empty;
                // The first match was removed case-insensitively above. This removes any further
                // entries whose SUCode is exactly equal.
                pickAndPackBusinessItem.Childs[0].Properties.RemoveAll(k=> k["SUCode"] == suCode);

                // The area state is reset on every remaining line, not only on the removed SU's
                // lines.
                pickAndPackBusinessItem.Childs[0].Properties
                    .ForEach(k=> { k["EnableArea"] = false; k["AreaInfo"] = false; });

                var suTools = new SUTools();
                // This runs once per line number of the removed plate. The list is empty when no
                // plate matched.
                lineNumToClearEnabled.ForEach(s => suTools.ClearEnabled(s));

                // The title is rebuilt after the list changed so that it reflects the remaining
                // SUs.
                DocumentsTools.SetTitleInfo(pickAndPackBusinessItem);

                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                // This is the same object edited above, so the response carries all the in-memory
                // changes.
                response.Content = new ObjectContent<BusinessItem>(items.BusinessItems[0], new JsonMediaTypeFormatter());
                return response;
            }
        }
        

        /// <summary>
        /// The Method create new SU and save it in DB with all of operations sequence like iWMS
        /// </summary>
        /// <param name="bis">Two BusinessItems passed in an array. The first BusinessItem is the Pick and Pack document, the second one is the new SU</param>
        /// <param name="printerName">It is a printer name which is used to print SULabel at the end of procedure</param>
        /// <returns>It returns PackageSU - BusinessObject</returns>
        /// <response code="200">OK. Returns PackageSU - BusinessObject</response>
        /// <response code="500">Internal error during execution</response>
        [HttpPut]
        [Route("api/pickandpack/savesu")]
        public HttpResponseMessage SaveSU(BusinessItemPlaceholder bis,string printerName)
        {
            var package = bis.BusinessItems[0];
            var child = bis.BusinessItems[1];
            CylaLia.Connection.WMSConnection Connection = base.Connection;
            IStorageUnitActionTypeService storageUnitActionTypeService = StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(Connection);
            IActivityValidator<PickAndPackDelta> validator = new NewSUPickAndPackDeltaValidator();
            IActivityPushService<PickAndPackDelta> service = new PickAndPackActivityPushService(validator, storageUnitActionTypeService);
            bool suSaved = false;
            try
            {
                int baseDocEntry = package.GetValue<int>("BaseDocEntry");
                int baseDocumentType = package.GetValue<int>("BaseDocumentType");
                int pickAndPackEntry = package.GetValue<int>("PickAbsEntry");

                // A new SU carries no quantity and is not tied to an existing packing line, hence
                // a zero delta and a line number of -1.
                PickAndPackDelta pickAndPackDelta = new PickAndPackDelta()
                {
                    BaseDocEntry = baseDocEntry,
                    BaseDocumentType = baseDocumentType,
                    PickAndPackEntry = pickAndPackEntry,
                    Pkl2LinNum = -1,
                    SUCode = child.GetValue<string>("SUCode"),
                    SSCC = child.GetValue<string>("SSCC"),
                    DeltaQuantity = 0,
                    ActionType = SuActionType.NewSU,
                };

                var iRGenerator = IRManager.GetIRCodegenerator();
                var createSUOptions = new CreateSUOptions()
                {
                    SSCC = pickAndPackDelta.SSCC,
                    UserFields = child.UserFields,
                    Translator = Translator,
                    IRGCodeGenerator = iRGenerator,
                    CardCode = child["CardCode"],
                    NetWgt = child.GetValue<double>("NetWgt"),
                    GrossWgt = child.GetValue<double>("GrossWgt"),
                };


                // When the push fails, the error is returned at once. No actions are attached and
                // no label is printed.
                var newSUDelta = service.Push(pickAndPackDelta, Connection, createSUOptions);
                if (!newSUDelta.Success)
                {
                    return ResponseTools.GetErrorResponse(newSUDelta.ErrorMessage);
                }
                suSaved = true;

                // The storage unit actions produced by the push are recorded on the Pick and Pack
                // document.
                SUActionControllerTools.AddSUActionToBusinessObject(Connection, CylaLia.Tools.Documents.TransactionWMS.ProcessStorageUnit, newSUDelta.Item.StorageUnitActions, package);

                // The print runs on a background task that is awaited, so the response goes back
                // after printing ends. Print failures are only logged and never reach the caller.
                var printTask = Task.Run(() =>
                {
                    try
                    {
                        // The SU item is marked as stored in the database before its label is
                        // printed.
                        child["InDB"] = true;
                        PrintSU(child, printerName);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Printer Messsage log || PrinterItemLabel - " + e.Message);
                    }
                });
                printTask.Wait();

            }
            catch (Exception ex)
            {
                // Any exception before the SU is saved is logged and returned to the caller as an
                // error response. Once the SU is saved, it is only logged and the caller gets the
                // saved SU item.
                Log.Error(ex, ex.Message);
                if (!suSaved)
                    return ResponseTools.GetErrorResponse(ex.Message);
            }

            

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(JsonConvert.SerializeObject(child));
            return response;
        }

        /// <summary>
        /// The Method print Storage Unit on printer
        /// </summary>
        /// <param name="baseSU">It is the SU BusinessItem; its SUCode is used to find the DocEntry</param>
        /// <param name="printerName">It is a printer name which is used to print SULabel</param>
        /// <returns>It returns the SU BusinessItem</returns>
        /// <response code="200">OK. Returns the SU BusinessItem</response>
        /// <response code="500">Internal error during execution</response>
        [HttpPut]
        [Route("api/pickandpack/printsu")]
        public HttpResponseMessage PrintSU([FromBody]BusinessItem baseSU, string printerName)
        {
            CylaLia.Connection.WMSConnection Connection = base.Connection;

            string suCode = ((BusinessItem)baseSU).Header["SUCode"];
            // Single quotes are doubled so the code can sit inside the SQL string literal. A null
            // code is searched as an empty string.
            int docEntry = Connection.ExecuteScalar<int>(string.Format(
                "SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{0}' ", (suCode ?? string.Empty).Replace("'", "''")));

            Printer printer = new Printer(DocumentType.StorageUnit, Connection, printerName);
            printer.PrintAfterAddDoc(docEntry, "", 1, true);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(JsonConvert.SerializeObject((BusinessItem)baseSU));
            return response;
        }

        /// <summary>
        /// The Method set return worflow
        /// </summary>
        /// <param name="scannerData">It is the class which contains the Pick and Pack BusinessItem</param>
        /// <returns>It returns BusinessItem - BusinessObject</returns>
        /// <response code="200">OK. Returns BusinessItem</response>
        /// <response code="500">Internal error during execution</response>
        [HttpPut]
        [Route("api/pickandpack/scanner/setreturnworkflow")]
        public HttpResponseMessage SetReturnWorkflow(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            BusinessItem pickAndPackBusinessItem = scannerData.BusinessItem;
            // The manager works on the item in place, and that same item is returned.
            CylaLia.Base.Managers.ReturnWorkFlowManager.Manager.SetPickAndPackScanningReturnWorkflow(Connection, pickAndPackBusinessItem);
            response.Content = new ObjectContent<BusinessItem>(pickAndPackBusinessItem, new JsonMediaTypeFormatter());
            return response;
        }

        #endregion public methods
    }
}
