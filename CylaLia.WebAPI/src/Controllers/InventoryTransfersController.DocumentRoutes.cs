using CylaLia.Core.DI;
using CylaLia.Core;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.ProcessForce.API;
using System.Collections.Concurrent;
using Documents = CylaLia.ProcessForce.API.Documents;

namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter()]
    [CylaLia.Base.HttpTools.SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        #region InventoryTransfers
        /// <summary>
        /// Runs InventoryTransferBLLValidator over the posted transfer and passes the filter query
        /// flag, which is true when omitted. If Validate returns, the model is echoed back with
        /// 200. No document is logged or created here. Availability problems come back as a 400
        /// list, and every other failure goes through HandleException.
        /// </summary>
        [Model.TimeActionFilter.TimeActionFilter()]
        [HttpPost]
        [Route("Documents/InventoryTransfer/ValidateCancellation")]
        public async Task<HttpResponseMessage> ValidateCancellation([FromBody] InventoryTransfer model, [FromUri] bool filter = true)
        {
            // Task.Run moves the synchronous validation onto a thread-pool thread, and awaiting it
            // hands the built HttpResponseMessage back as the action's result.
            return await Task.Run(() =>
            {
                try
                {
                    // Runs before the validator is built, so SessionManager.Company, SUCode and
                    // Configuration are only read after it.
                    SetManagers();
                    var inventoryTransferBLLValidator = new InventoryTransferBLLValidator(
                        SessionManager.Company,
                        SessionManager.SUCode,
                        SessionManager.Configuration);
                    // Reports problems by throwing. ItemsAvailabilityException is caught below and
                    // turned into a 400, and anything else reaches the general handler.
                    inventoryTransferBLLValidator.Validate(model, filter);
                    // The same model instance that went through Validate is serialized into the
                    // 200 response.
                    return Request.CreateResponse(HttpStatusCode.OK, model);


                }
                catch (ItemsAvailabilityException ae)
                {
                    // Each validation is projected into an anonymous shape, so the response
                    // carries only the fields listed here.
                    var validations = ae.Validations;
                    // Warehouse code and name are nested under Details.Warehouse, the other detail
                    // fields sit flat in Details, and the whole list is wrapped in a Validations
                    // property.
                    var csharpResult = new { Validations = validations.Select(x => new { x.Message, x.MessageCode, x.Severity, Details = new { x.Detail.ItemCode, Warehouse = new { x.Detail.Warehouse, x.Detail.WarehouseName }, x.Detail.BinAbsEntry, x.Detail.BinCode, x.Detail.BinActionEnabled, x.Detail.DistNumber, x.Detail.Quantity, x.Detail.FromUoMAbsEntry, x.Detail.FromUoMQuantity, x.Detail.FromUoM, x.Detail.RequiredQuantity, x.Detail.CurrentQuantity, x.Detail.CurrentQuantityUoM, x.Detail.CurrentQuantityUoMQuantity, x.Detail.Containers, x.Detail.LicensePlates } }) };
                    // Status 400 tells the caller the stock check failed, with the projected
                    // validations as the body.
                    return Request.CreateResponse(HttpStatusCode.BadRequest, csharpResult);

                }
                catch (Exception ex)
                {
                    // An AggregateException is peeled down before reporting, so HandleException
                    // sees the wrapped cause rather than the wrapper.
                    if (ex is AggregateException)
                    {
                        var innerEx = ex;
                        // AggregateException.InnerException is the first of its inner exceptions,
                        // so only that branch is followed. Example: an aggregate wrapping an
                        // aggregate that wraps an InvalidOperationException leaves innerEx set to
                        // the InvalidOperationException.
                        while (innerEx is AggregateException ae)
                        {
                            innerEx = ae.InnerException;
                        }

                        // The innermost non-aggregate exception is reported with the session's
                        // ExportExceptionType.
                        return this.HandleException(innerEx, SessionManager.ExportExceptionType);
                    }

                    // Non-aggregate exceptions are passed through unchanged.
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
            });

        }
        /// <summary>
        /// Validates the posted transfer with copyModel set, then builds it through
        /// CreateInventoryTransfer. It answers 200 with a text naming the created transfer's ID, or
        /// with a localized error label when no transfer can be read back.
        /// </summary>
        [Model.TimeActionFilter.TimeActionFilter()]
        [HttpPost]
        [Route("Documents/InventoryTransfer/ValidateAndCreate")]
        public async Task<HttpResponseMessage> ValidateAndCreate([FromBody] InventoryTransfer model)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Runs first so the SessionManager values used for logging, validation and
                    // messages are read after it.
                    SetManagers();
                    // The posted model is logged under the InventoryTransfer document type before
                    // validation, so requests that fail validation are logged as well.
                    LogDocument(model, Documents.Base.Enums.Documents.InventoryTransfer);
                    var inventoryTransferBLLValidator = new InventoryTransferBLLValidator(
                        SessionManager.Company,
                        SessionManager.SUCode,
                        SessionManager.Configuration);
                    // Validation runs on the posted model. If it throws, no document is built.
                    inventoryTransferBLLValidator.Validate(model, copyModel: true);
                    // From here on, the value returned by Clone is used instead of the posted
                    // instance. Builder steps such as writing FromSUCode into details therefore
                    // act on the cloned model.
                    model = model.Clone();
                    // Both data layers are resolved from the IoC container and cast to their
                    // concrete classes. If the container returned another implementation, the cast
                    // would throw InvalidCastException, which lands in the general handler.
                    var dlTransaction = (DataModel.InventoryTransfer.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IDataLayer>();
                    var dlLaunchpad = (DataModel.Launchpad.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.Launchpad.Interfaces.IDataLayer>();
                    // Passes the business partner code, or null when there is no partner. The
                    // posted DocumentDate is used as the posting date only for interactive
                    // transfers; non-interactive ones use today's date from SystemClock for
                    // CylaLiaBaseServer. The final true fills validateOnly.
                    CreateInventoryTransfer(model.BusinessPartner != null ? model.BusinessPartner.Code : null, model.Interactive ? model.DocumentDate : CylaLia.WebAPI.Helpers.SystemClock.Instance.Today(CylaLiaBaseServer), model.DocumentTime, model.SUCode, model.Remarks, model.Warehouse, model.Lines, model.MetaDataContainers, model, true);

                    // The message starts as an error label, with non-SAP and SAP sessions using
                    // different keys. It is replaced only when a created transfer is found.
                    var message = !SessionManager.IsSAP
                        ? SessionManager.Localize("LabelAPICreateErrorPfMessage")
                        : SessionManager.Localize("LabelAPICreateError");

                    // Casting both branches to dynamic lets either data layer's result share one
                    // variable. inventoryTransfer.ID below is then bound at run time.
                    var inventoryTransfer = !SessionManager.IsSAP
                        ? (dynamic)dlLaunchpad.GetInventoryTransfer()
                        : (dynamic)dlTransaction.GetInventoryTransfer();

                    // A null result leaves the error label in place.
                    if (inventoryTransfer != null)
                    {
                        // The success label is a format string. Its first placeholder gets the
                        // localized document name, looked up under "Documents/" plus the enum
                        // member name. The ID is appended after " - ", so ID 57 gives the
                        // formatted label followed by " - 57".
                        message = string.Format(
                            SessionManager.Localize("LabelAPICreateSuccess"),
                            SessionManager.Localize("Documents/" + Documents.Base.Enums.Documents.InventoryTransfer))
                                  + " - "
                                  + inventoryTransfer.ID.ToString();
                    }

                    // Both the success text and the error label are returned with status 200, so
                    // only the text tells them apart.
                    return Request.CreateResponse(HttpStatusCode.OK, message);
                }
                catch (ItemsAvailabilityException ae)
                {
                    // Same 400 projection as in ValidateCancellation, used for stock shortfalls
                    // found during validation or building.
                    var validations = ae.Validations;
                    var csharpResult = new { Validations = validations.Select(x => new { x.Message, x.MessageCode, x.Severity, Details = new { x.Detail.ItemCode, Warehouse = new { x.Detail.Warehouse, x.Detail.WarehouseName }, x.Detail.BinAbsEntry, x.Detail.BinCode, x.Detail.BinActionEnabled, x.Detail.DistNumber, x.Detail.Quantity, x.Detail.FromUoMAbsEntry, x.Detail.FromUoMQuantity, x.Detail.FromUoM, x.Detail.RequiredQuantity, x.Detail.CurrentQuantity, x.Detail.CurrentQuantityUoM, x.Detail.CurrentQuantityUoMQuantity, x.Detail.Containers, x.Detail.LicensePlates } }) };
                    return Request.CreateResponse(HttpStatusCode.BadRequest, csharpResult);
                }
                catch (ValidationException ex)
                {
                    // A ValidationException goes straight to HandleException, without the
                    // aggregate unwrapping below.
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
                catch (Exception ex)
                {
                    // Wrapped failures are unwrapped to the first innermost exception before being
                    // reported.
                    if (ex is AggregateException)
                    {
                        var innerEx = ex;
                        while (innerEx is AggregateException ae)
                        {
                            innerEx = ae.InnerException;
                        }

                        return this.HandleException(innerEx, SessionManager.ExportExceptionType);
                    }

                    // Any other exception is reported as thrown.
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
            });
        }
        /// <summary>
        /// Looks up the inventory movements that would satisfy the posted transfer. It returns them
        /// with 200 and then stores the same result object in Cache.
        /// </summary>
        [Model.TimeActionFilter.TimeActionFilter()]
        [HttpPost]
        [Route("Documents/InventoryTransfer/QueryInventoryMovements")]
        public async Task<HttpResponseMessage> QueryInventoryMovements([FromBody] InventoryTransfer iv)
        {
            return await Task.Run(() =>
            {
                try
                {
                    SetManagers();
                    // The model is logged before CheckInteractiveWizardStatus inspects it, and
                    // both happen before any query runs.
                    LogDocument(iv, Documents.Base.Enums.Documents.InventoryTransfer);
                    this.CheckInteractiveWizardStatus(iv);
                    // When IsINEmptyOC reports the posted SUCode as empty, the session's SUCode is
                    // written back into the model before the query.
                    if (iv.SUCode.IsINEmptyOC())
                        iv.SUCode = SessionManager.SUCode;
                    // The BLL query receives the possibly updated model and the session company.
                    var inventoryMovements = BLL.Documents.InventoryTransfer.InventoryTransfer.QueryInventoryMovements(iv, SessionManager.Company);
                    // CreateResponse works from a request message, so a bare HttpRequestMessage is
                    // attached when the controller has none.
                    if (Request == null)
                        Request = new HttpRequestMessage();
                    // The response is built before caching. If SaveToCache throws, the catch
                    // blocks answer instead and the prepared 200 is dropped.
                    var response = Request.CreateResponse(HttpStatusCode.OK, inventoryMovements);

                    Cache.SaveToCache(inventoryMovements);
                    return response;
                }
                catch (ItemsAvailabilityException ae)
                {
                    // Availability failures from the query are answered with the same 400
                    // projection as the other endpoints.
                    var validations = ae.Validations;
                    var csharpResult = new { Validations = validations.Select(x => new { x.Message, x.MessageCode, x.Severity, Details = new { x.Detail.ItemCode, Warehouse = new { x.Detail.Warehouse, x.Detail.WarehouseName }, x.Detail.BinAbsEntry, x.Detail.BinCode, x.Detail.BinActionEnabled, x.Detail.DistNumber, x.Detail.Quantity, x.Detail.FromUoMAbsEntry, x.Detail.FromUoMQuantity, x.Detail.FromUoM, x.Detail.RequiredQuantity, x.Detail.CurrentQuantity, x.Detail.CurrentQuantityUoM, x.Detail.CurrentQuantityUoMQuantity, x.Detail.Containers, x.Detail.LicensePlates } }) };
                    return Request.CreateResponse(HttpStatusCode.BadRequest, csharpResult);
                }
                catch (ValidationException ex)
                {
                    // Validation failures skip the aggregate unwrapping.
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
                catch (Exception ex)
                {
                    // Peels nested AggregateException wrappers down to the first inner cause.
                    if (ex is AggregateException)
                    {
                        var innerEx = ex;
                        while (innerEx is AggregateException ae)
                        {
                            innerEx = ae.InnerException;
                        }
                        return this.HandleException(innerEx, SessionManager.ExportExceptionType);
                    }

                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
            });

        }

        /// <summary>
        /// Creates a transfer by one of two paths chosen from configuration: the
        /// inventory-movements path through CreateInventoryMove, or the transaction path through
        /// CreateInventoryTran. Both helpers build their own response, and this method's catch
        /// blocks handle their failures.
        /// </summary>
        [Model.TimeActionFilter.TimeActionFilter()]
        [HttpPost]
        [Route("Documents/InventoryTransfer/CreateInventoryTransfer")]
        public async Task<HttpResponseMessage> CreateInventoryTransfer_v2([FromBody] InventoryTransfer model)
        {
            return await Task.Run(() =>
            {
                try
                {
                    SetManagers();
                    LogDocument(model, Documents.Base.Enums.Documents.InventoryTransfer);

                    // Example: APIInventoryMovementsSystemEnable true with
                    // APIActionInventoryMoveTran false picks inventory movements. The system flag
                    // false, or both flags true, pick the transaction path.
                    if (SessionManager.Configuration.APIInventoryMovementsSystemEnable &&
                        !SessionManager.Configuration.APIActionInventoryMoveTran)
                    {
                        return CreateInventoryMove(model);
                    }
                    else
                    {
                        return CreateInventoryTran(model);
                    }
                }
                catch (ItemsAvailabilityException ae)
                {
                    // Stock shortfalls from either path become a 400 with the validation list.
                    var validations = ae.Validations;
                    var csharpResult = new { Validations = validations.Select(x => new { x.Message, x.MessageCode, x.Severity, Details = new { x.Detail.ItemCode, Warehouse = new { x.Detail.Warehouse, x.Detail.WarehouseName }, x.Detail.BinAbsEntry, x.Detail.BinCode, x.Detail.BinActionEnabled, x.Detail.DistNumber, x.Detail.Quantity, x.Detail.FromUoMAbsEntry, x.Detail.FromUoMQuantity, x.Detail.FromUoM, x.Detail.RequiredQuantity, x.Detail.CurrentQuantity, x.Detail.CurrentQuantityUoM, x.Detail.CurrentQuantityUoMQuantity, x.Detail.Containers, x.Detail.LicensePlates } }) };
                    return Request.CreateResponse(HttpStatusCode.BadRequest, csharpResult);
                }
                catch (ValidationException ex)
                {
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
                catch (Exception ex)
                {
                    // Failures from either path are unwrapped and reported the same way as in the
                    // other endpoints.
                    if (ex is AggregateException)
                    {
                        var innerEx = ex;
                        while (innerEx is AggregateException ae)
                        {
                            innerEx = ae.InnerException;
                        }

                        return this.HandleException(innerEx, SessionManager.ExportExceptionType);
                    }

                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
            });
        }

        /// <summary>
        /// Builds a cancellation transfer through CreateInventoryTransfer_v2, which also adds rows
        /// for AdditionalCancellationItems. Unlike ValidateAndCreateForCancellation, no validator
        /// runs first and no business partner code is passed.
        /// </summary>
        [Model.TimeActionFilter.TimeActionFilter()]
        [HttpPost]
        [Route("Documents/InventoryTransfer/CreateInventoryTransfer/ForCancellation")]
        public async Task<HttpResponseMessage> CreateInventoryTransferForCancellation_v2([FromBody] InventoryTransfer model)
        {
            return await Task.Run(() =>
            {
                try
                {
                    SetManagers();
                    LogDocument(model, Documents.Base.Enums.Documents.InventoryTransfer);
                    // The data layers are resolved before building so the created transfer can be
                    // read back afterwards.
                    var dlTransaction = (DataModel.InventoryTransfer.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IDataLayer>();
                    var dlLaunchpad = (DataModel.Launchpad.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.Launchpad.Interfaces.IDataLayer>();
                    // The posted model is used directly rather than a clone. The builder writes
                    // FromSUCode and, in the fallback-warehouse case, FromUoM into its details.
                    CreateInventoryTransfer_v2(null, model.Interactive ? model.DocumentDate : CylaLia.WebAPI.Helpers.SystemClock.Instance.Today(CylaLiaBaseServer), model.DocumentTime, model.SUCode, model.Remarks, model.Warehouse, model.Lines, model.AdditionalCancellationItems, model.MetaDataContainers, model, true);

                    // Same error-label default as the other create endpoints, chosen by IsSAP.
                    var message = !SessionManager.IsSAP
                        ? SessionManager.Localize("LabelAPICreateErrorPfMessage")
                        : SessionManager.Localize("LabelAPICreateError");

                    // The launchpad data layer is read for non-SAP sessions and the transaction
                    // data layer for SAP sessions.
                    var inventoryTransfer = !SessionManager.IsSAP
                        ? (dynamic)dlLaunchpad.GetInventoryTransfer()
                        : (dynamic)dlTransaction.GetInventoryTransfer();

                    if (inventoryTransfer != null)
                    {
                        // Replaces the error label with the localized success text plus " - " and
                        // the created ID.
                        message = string.Format(
                            SessionManager.Localize("LabelAPICreateSuccess"),
                            SessionManager.Localize("Documents/" + Documents.Base.Enums.Documents.InventoryTransfer))
                                  + " - "
                                  + inventoryTransfer.ID.ToString();
                    }

                    // Status 200 is sent whichever text the message holds.
                    return Request.CreateResponse(HttpStatusCode.OK, message);
                }
                catch (ItemsAvailabilityException ae)
                {
                    // Availability failures during the build become a 400 validation list.
                    var validations = ae.Validations;
                    var csharpResult = new { Validations = validations.Select(x => new { x.Message, x.MessageCode, x.Severity, Details = new { x.Detail.ItemCode, Warehouse = new { x.Detail.Warehouse, x.Detail.WarehouseName }, x.Detail.BinAbsEntry, x.Detail.BinCode, x.Detail.BinActionEnabled, x.Detail.DistNumber, x.Detail.Quantity, x.Detail.FromUoMAbsEntry, x.Detail.FromUoMQuantity, x.Detail.FromUoM, x.Detail.RequiredQuantity, x.Detail.CurrentQuantity, x.Detail.CurrentQuantityUoM, x.Detail.CurrentQuantityUoMQuantity, x.Detail.Containers, x.Detail.LicensePlates } }) };
                    return Request.CreateResponse(HttpStatusCode.BadRequest, csharpResult);
                }
                catch (ValidationException ex)
                {
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
                catch (Exception ex)
                {
                    // The innermost first inner exception of an aggregate is what gets reported.
                    if (ex is AggregateException)
                    {
                        var innerEx = ex;
                        while (innerEx is AggregateException ae)
                        {
                            innerEx = ae.InnerException;
                        }

                        return this.HandleException(innerEx, SessionManager.ExportExceptionType);
                    }

                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
            });
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Runs the inventory-movements path. It checks the configuration again, validates the
        /// model with InventoryTransferBLLInventoryMovements, creates the document, and answers
        /// with a localized finished label.
        /// </summary>
        private HttpResponseMessage CreateInventoryMove(InventoryTransfer model)
        {   
            var inventoryTransferBLLInventoryMovements = new InventoryTransferBLLInventoryMovements(SessionManager.Company, SessionManager.SUCode, SessionManager.Configuration);

            // Repeats the caller's condition, so the method refuses to run whenever configuration
            // selects the transaction path. The thrown plain Exception carries a localized label
            // and ends up in HandleException.
            if (!SessionManager.Configuration.APIInventoryMovementsSystemEnable ||
                SessionManager.Configuration.APIActionInventoryMoveTran)
            {
                //Action is to not to use IM!
                throw new Exception(SessionManager.Localize("LabelGeneratingInventoryMovements"));
            }

            // Validate throws on failure, so CreateDocument is reached only for a model that
            // passed.
            inventoryTransferBLLInventoryMovements.Validate(model);

            inventoryTransferBLLInventoryMovements.CreateDocument(model);
            // The success body is a fixed localized label; no document ID is read back on this
            // path.
            return Request.CreateResponse(HttpStatusCode.OK, SessionManager.Localize("MainGenerateInventoryMovementsFinished"));
        }

        /// <summary>
        /// Runs the transaction path. A line-less model is completed from the queried movements,
        /// validated with InventoryTransferBLLInventory, and built and recorded through
        /// CreateInventoryTransfer. The created transfer's ID is then reported like in the other
        /// create endpoints.
        /// </summary>
        private HttpResponseMessage CreateInventoryTran(InventoryTransfer model)
        {
            var dlTransaction = (DataModel.InventoryTransfer.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IDataLayer>();
            var dlLaunchpad = (DataModel.Launchpad.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.Launchpad.Interfaces.IDataLayer>();

            // A model posted with an empty Lines list is replaced by one built from
            // QueryInventoryMovements. Lines must not be null, because Count is read directly.
            if (model.Lines.Count == 0)
            {
                model = this.CompleteModelForTransactionVersion(model);
            }

            var inventoryTransferBLLInventory = new InventoryTransferBLLInventory(SessionManager.Company, SessionManager.SUCode, SessionManager.Configuration);
            // Validation runs after completion, so generated lines are checked as well as posted
            // ones.
            inventoryTransferBLLInventory.Validate(model, copyModel: true);

            // validateOnly is left at its default of false here.
            CreateInventoryTransfer(
                model.BusinessPartner != null ? model.BusinessPartner.Code : null,
                model.Interactive ? model.DocumentDate : CylaLia.WebAPI.Helpers.SystemClock.Instance.Today(CylaLiaBaseServer),
                model.DocumentTime,
                model.SUCode,
                model.Remarks,
                model.Warehouse,
                model.Lines,
                model.MetaDataContainers,
                model);

            // Starts from the error label; it is kept if no created transfer is found.
            var message = !SessionManager.IsSAP
                ? SessionManager.Localize("LabelAPICreateErrorPfMessage")
                : SessionManager.Localize("LabelAPICreateError");

            // The data layer matching the session type supplies the transfer used for the success
            // text.
            var inventoryTransfer = !SessionManager.IsSAP
                ? (dynamic)dlLaunchpad.GetInventoryTransfer()
                : (dynamic)dlTransaction.GetInventoryTransfer();

            if (inventoryTransfer != null)
            {
                message = string.Format(
                    SessionManager.Localize("LabelAPICreateSuccess"),
                    SessionManager.Localize("Documents/" + Documents.Base.Enums.Documents.InventoryTransfer))
                          + " - "
                          + inventoryTransfer.ID.ToString();
            }

            // Answers 200 with whichever message was built.
            return Request.CreateResponse(HttpStatusCode.OK, message);
        }


        /// <summary>
        /// Turns a QueryInventoryMovements result into a new InventoryTransfer whose lines are the
        /// result's details, regrouped by FromSUCode. With expandedContent null or true, every
        /// detail is kept. With false, the default, only details without FromLicensePlates and with
        /// no SUPallets are kept, and they are copied with their license-plate and pallet lists set
        /// to null.
        /// </summary>
        static InventoryTransfer GenerateQueryInventoryMovementsView(InventoryTransfer iv, bool? expandedContent = false)
        {
            IEnumerable<LineDetail> lineDetails;
            if (expandedContent == null || expandedContent == true)
            {
                // Details of all lines are flattened into one sequence. A line with null Details
                // contributes nothing.
                lineDetails = iv.Lines.SelectMany(line => line.Details ?? new List<LineDetail>());
            }
            else
            {
                // A detail with an empty SUPallets list still passes. Only a non-null
                // FromLicensePlates or at least one pallet excludes it.
                lineDetails = iv.Lines.SelectMany(line => (line.Details ?? new List<LineDetail>()).Where(x => x.FromLicensePlates == null && (x.SUPallets == null || x.SUPallets.Count == 0))
                    .Select(x => new LineDetail()
                    {
                        BinAbsEntry = x.BinAbsEntry,
                        BinActionEnabled = x.BinActionEnabled,
                        BinCode = x.BinCode,
                        CurrentQuantity = x.CurrentQuantity,
                        CurrentQuantityUoM = x.CurrentQuantityUoM,
                        CurrentQuantityUoMQuantity = x.CurrentQuantityUoMQuantity,
                        DistNumber = x.DistNumber,
                        FromLicensePlateId = x.FromLicensePlateId,
                        FromLicensePlates = null,
                        FromSUCode = x.FromSUCode,
                        FromUoM = x.FromUoM,
                        FromUoMAbsEntry = x.FromUoMAbsEntry,
                        FromUoMCode = x.FromUoMCode,
                        FromUoMQuantity = x.FromUoMQuantity,
                        ItemCode = x.ItemCode,
                        ItemSerials = x.ItemSerials,
                        ItemSerialsFromTo = x.ItemSerialsFromTo,
                        LicensePlateId = x.LicensePlateId,
                        LicensePlates = null,
                        ManagedBy = x.ManagedBy,
                        MetaDataContainers = x.MetaDataContainers,
                        MfrSerialNumbers = x.MfrSerialNumbers,
                        ProductionOrderId = x.ProductionOrderId,
                        ProductionOrderLineId = x.ProductionOrderLineId,
                        Quantity = x.Quantity,
                        RequiredQuantity = x.RequiredQuantity,
                        SerialBatchDetails = x.SerialBatchDetails,
                        SUCode = x.SUCode,
                        SUPallets = null,
                        Uom = x.Uom,
                        Warehouse = x.Warehouse,
                        WarehouseName = x.WarehouseName,
                    }));
            }
            // index is the detail's zero-based position in the flattened sequence, taken before
            // grouping, so LineId values stay unique across the new lines. Example: line one has
            // details d0 and d1, and line two has d2, so they get 0, 1 and 2. If d0 and d2 share
            // FromSUCode "S1", that new line holds LineIds 0 and 2.
            var detailsItems = lineDetails.Select((detail, index) => new { detail, index });
            // Produces one InventoryTransferLine per distinct FromSUCode, in order of first
            // appearance, with a null FromSUCode forming its own group. FromWarehouse is the first
            // detail's warehouse. BinOperationType becomes "-" when BinActionEnabled is null, the
            // document's BinOperationType when it equals "bd" in any letter case, and otherwise
            // the detail's own value. LicensePlates and FromLicensePlates are both mapped from
            // FromLicensePlates, with SystemQuantity 0 and an empty FromLicensePlateId. Only
            // LicensePlates falls back to an empty list when the source is null.
            var linesGrouped = detailsItems
                .GroupBy(x => new { x.detail.FromSUCode })
                .Select(gr => new InventoryTransferLine()
                {
                    FromWarehouse = gr.FirstOrDefault()?.detail.Warehouse,
                    FromSUCode = gr.Key.FromSUCode,
                    Lines = gr.Select(x => new InventoryTransferLineDetail
                    {
                        LineId = x.index,
                        StockSqlId = x.detail.BinAbsEntry.toInt(),
                        StockCode = x.detail.BinCode,
                        BinOperationType = x.detail.BinActionEnabled == null
                            ? "-"
                            : (x.detail.BinActionEnabled.Equals("bd", StringComparison.InvariantCultureIgnoreCase)
                                ? iv.BinOperationType
                                : x.detail.BinActionEnabled),
                        DistNumber = x.detail.DistNumber,
                        CurrentQuantity = x.detail.CurrentQuantity,
                        CurrentQuantityUoM = x.detail.CurrentQuantityUoM,
                        CurrentQuantityUoMQuantity = x.detail.CurrentQuantityUoMQuantity,
                        BaseCurrentQuantity = x.detail.CurrentQuantityUoMQuantity,
                        LicensePlates = x.detail.FromLicensePlates?.Select(a => new InventoryTransferLineLicensePlate()
                        {
                            OnStockLicensePlateId = a.OnStockLicensePlateId,
                            LineId = x.index,
                            ItemCode = x.detail.ItemCode,
                            ProductionOrderId = x.detail.ProductionOrderId,
                            ProductionOrderLineId = x.detail.ProductionOrderLineId,
                            Quantity = a.Quantity.toDouble(),
                            LicensePlateId = a.LicensePlateId,
                            SystemQuantity = 0,
                            RequiredQuantity = a.RequiredQuantity,
                            FromUoMAbsEntry = a.FromUoMAbsEntry,
                            FromUoMQuantity = a.FromUoMQuantity,
                            FromUoM = a.FromUoM,
                            FromUoMCode = a.FromUoMCode,
                            FromLicensePlateId = string.Empty,
                            StockSqlId = a.StockSqlId,
                            StockCode = a.StockCode,
                            FullLicensePlateName = $"LicensePlatesPrefix {a.LicensePlateId}",
                            ItemDescription = x.detail.ItemCode,
                            DistNumber = x.detail.DistNumber,
                            BinOperationType = iv.BinOperationType,

                        }).ToList() ?? new List<InventoryTransferLineLicensePlate>(),
                        Uom = x.detail.Uom,
                        Warehouse = x.detail.Warehouse,
                        Uoms = new List<InventoryTransferLineUoM>()
                        {
                             new InventoryTransferLineUoM
                             {
                                 // Each detail gets a single unit entry: RequiredQuantity from the
                                 // detail's Quantity, UomCode from Uom, and UomEntry from
                                 // FromUoMAbsEntry, or 0 when that is null.
                                 RequiredQuantity = x.detail.Quantity,
                                 UomCode = x.detail.Uom,
                                 UomEntry =  x.detail.FromUoMAbsEntry ?? 0
                             }
                        },
                        SerialBatchDetails = x.detail.SerialBatchDetails,
                        RequiredQuantity = x.detail.Quantity?.toDouble(),
                        ItemCode = x.detail.ItemCode,
                        FromLicensePlateId = x.detail.FromLicensePlateId,
                        MfrSerialNumbers = x.detail.MfrSerialNumbers,
                        ItemSerials = x.detail.ItemSerials,
                        ItemSerialsFromTo = x.detail.ItemSerialsFromTo,
                        ProductionOrderId = x.detail.ProductionOrderId,
                        ProductionOrderLineId = x.detail.ProductionOrderLineId,
                        MetaDataContainers = x.detail.MetaDataContainers?.Select(a => new CylaLia.WebAPI.Model.MetadataContainer()
                        {
                            DetailCode = a.DetailCode,
                            DetailName = a.DetailName,
                            DistNumber = a.DistNumber,
                            HeaderCode = a.HeaderCode,
                            Object = a.Object,
                            Pallets = a.Pallets.Select(p => new CylaLia.WebAPI.Model.MetadataContainerPallet
                            {
                                PalletCode = p.PalletCode,
                                TrayCode = p.TrayCode,
                                SubBusinessItemContainer = p.SubBusinessItemContainer
                            }).ToList()
                        }).ToList() ?? new List<CylaLia.WebAPI.Model.MetadataContainer>(),
                        FromSUCode = x.detail.FromSUCode,
                        FromLicensePlates = x.detail.FromLicensePlates?.Select(a => new InventoryTransferLineLicensePlate()
                        {
                            OnStockLicensePlateId = a.OnStockLicensePlateId,
                            LineId = x.index,
                            ItemCode = x.detail.ItemCode,
                            ProductionOrderId = x.detail.ProductionOrderId,
                            ProductionOrderLineId = x.detail.ProductionOrderLineId,
                            Quantity = a.Quantity.toDouble(),
                            LicensePlateId = a.LicensePlateId,
                            SystemQuantity = 0,
                            RequiredQuantity = a.RequiredQuantity,
                            FromUoMAbsEntry = a.FromUoMAbsEntry,
                            FromUoMQuantity = a.FromUoMQuantity,
                            FromUoM = a.FromUoM,
                            FromUoMCode = a.FromUoMCode,
                            FromLicensePlateId = string.Empty,
                            StockSqlId = a.StockSqlId,
                            StockCode = a.StockCode,
                            FullLicensePlateName = $"LicensePlatesPrefix {a.LicensePlateId}",
                            ItemDescription = x.detail.ItemCode,
                            DistNumber = x.detail.DistNumber,
                            BinOperationType = iv.BinOperationType,

                        }).ToList(),

                    }).ToList()

                });
            // Only the listed header fields are carried over. Fields such as BusinessPartner,
            // SUPallets and MetaDataContainers keep the new object's defaults. ToList runs the
            // grouping query here.
            return new InventoryTransfer()
            {
                ID = iv.ID,
                Date = iv.Date,
                DocumentDate = iv.DocumentDate,
                DocumentTime = iv.DocumentTime,
                SUCode = iv.SUCode,
                BinOperationType = iv.BinOperationType,
                ObjectType = iv.ObjectType,
                Warehouse = iv.Warehouse,
                I_Lines = iv.I_Lines,
                Interactive = iv.Interactive,
                NonInteractiveApprover = iv.NonInteractiveApprover,
                Remarks = iv.Remarks,
                Lines = linesGrouped.ToList()


            };
        }

        /// <summary>
        /// Builds the model used by the transaction path when no lines were posted. It queries
        /// movements for the posted transfer, converts them with the default non-expanded view, and
        /// then restores selected values from the posted model.
        /// </summary>
        private InventoryTransfer CompleteModelForTransactionVersion(InventoryTransfer inventoryTransfer)
        {
            // The query takes the posted transfer as its criteria, with the session company.
            var queryInventoryMovementsResult = BLL.Documents.InventoryTransfer.InventoryTransfer.QueryInventoryMovements(inventoryTransfer, SessionManager.Company);
            // expandedContent is not passed, so details with license plates or pallets are dropped
            // from the view.
            var queryInventoryMovementsResultView = GenerateQueryInventoryMovementsView(queryInventoryMovementsResult);
            // A posted ID of 0 keeps whatever ID the query result carried; any other posted ID
            // overrides it.
            if (inventoryTransfer.ID != 0)
            {
                queryInventoryMovementsResultView.ID = inventoryTransfer.ID;
            }
            // Pallets and metadata containers are copied over only when the posted lists are
            // non-empty; otherwise the view's own values stay.
            if (inventoryTransfer.SUPallets.Count != 0)
            {
                queryInventoryMovementsResultView.SUPallets = inventoryTransfer.SUPallets;
            }
            if (inventoryTransfer.MetaDataContainers.Count != 0)
            {
                queryInventoryMovementsResultView.MetaDataContainers = inventoryTransfer.MetaDataContainers;
            }
            // The caller replaces its model with this object, so posted fields not copied here,
            // such as BusinessPartner, come from the view instead.
            return queryInventoryMovementsResultView;
        }


        /// <summary>
        /// Creates a cancellation transfer with validation. It runs the
        /// InventoryTransferBLLValidator from the New namespace with copyModel, clones the model,
        /// and builds it through CreateInventoryTransfer_v2 with the business partner code and
        /// AdditionalCancellationItems. The result is then reported like in ValidateAndCreate.
        /// </summary>
        [Model.TimeActionFilter.TimeActionFilter()]
        [HttpPost]
        [Route("Documents/InventoryTransfer/ValidateAndCreate/ForCancellation")]
        public async Task<HttpResponseMessage> ValidateAndCreateForCancellation([FromBody] InventoryTransfer model)
        {
            return await Task.Run(() =>
            {
                try
                {
                    SetManagers();
                    LogDocument(model, Documents.Base.Enums.Documents.InventoryTransfer);
                    // The fully qualified name selects the validator in
                    // BLL.Documents.InventoryTransfer.New.
                    CylaLia.WebAPI.BLL.Documents.InventoryTransfer.New.InventoryTransferBLLValidator iv = new BLL.Documents.InventoryTransfer.New.InventoryTransferBLLValidator(SessionManager.Company, SessionManager.SUCode, SessionManager.Configuration);
                    iv.Validate(model, copyModel: true);
                    // The builder below receives the value returned by Clone, not the posted
                    // instance.
                    model = model.Clone();
                    var dlTransaction = (DataModel.InventoryTransfer.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IDataLayer>();
                    var dlLaunchpad = (DataModel.Launchpad.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.Launchpad.Interfaces.IDataLayer>();
                    // Same posting-date rule as ValidateAndCreate: DocumentDate for interactive
                    // transfers, otherwise today's server date. The final true fills validateOnly.
                    CreateInventoryTransfer_v2(model.BusinessPartner != null ? model.BusinessPartner.Code : null, model.Interactive ? model.DocumentDate : CylaLia.WebAPI.Helpers.SystemClock.Instance.Today(CylaLiaBaseServer), model.DocumentTime, model.SUCode, model.Remarks, model.Warehouse, model.Lines, model.AdditionalCancellationItems, model.MetaDataContainers, model, true);

                    var message = !SessionManager.IsSAP
                        ? SessionManager.Localize("LabelAPICreateErrorPfMessage")
                        : SessionManager.Localize("LabelAPICreateError");

                    // The created transfer is read back from the data layer that matches IsSAP.
                    var inventoryTransfer = !SessionManager.IsSAP
                        ? (dynamic)dlLaunchpad.GetInventoryTransfer()
                        : (dynamic)dlTransaction.GetInventoryTransfer();

                    if (inventoryTransfer != null)
                    {
                        message = string.Format(
                            SessionManager.Localize("LabelAPICreateSuccess"),
                            SessionManager.Localize("Documents/" + Documents.Base.Enums.Documents.InventoryTransfer))
                                  + " - "
                                  + inventoryTransfer.ID.ToString();
                    }

                    // Status 200 for both the success text and the error label.
                    return Request.CreateResponse(HttpStatusCode.OK, message);
                }
                catch (ItemsAvailabilityException ae)
                {
                    // Stock problems from validation or building produce the 400 validation list.
                    var validations = ae.Validations;
                    var csharpResult = new { Validations = validations.Select(x => new { x.Message, x.MessageCode, x.Severity, Details = new { x.Detail.ItemCode, Warehouse = new { x.Detail.Warehouse, x.Detail.WarehouseName }, x.Detail.BinAbsEntry, x.Detail.BinCode, x.Detail.BinActionEnabled, x.Detail.DistNumber, x.Detail.Quantity, x.Detail.FromUoMAbsEntry, x.Detail.FromUoMQuantity, x.Detail.FromUoM, x.Detail.RequiredQuantity, x.Detail.CurrentQuantity, x.Detail.CurrentQuantityUoM, x.Detail.CurrentQuantityUoMQuantity, x.Detail.Containers, x.Detail.LicensePlates } }) };
                    return Request.CreateResponse(HttpStatusCode.BadRequest, csharpResult);
                }
                catch (ValidationException ex)
                {
                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
                catch (Exception ex)
                {
                    // Nested aggregates are unwrapped to their first innermost exception.
                    if (ex is AggregateException)
                    {
                        var innerEx = ex;
                        while (innerEx is AggregateException ae)
                        {
                            innerEx = ae.InnerException;
                        }

                        return this.HandleException(innerEx, SessionManager.ExportExceptionType);
                    }

                    return this.HandleException(ex, SessionManager.ExportExceptionType);
                }
            });
        }

        /// <summary>
        /// Fills TransferFacade with a transfer. It adds header data, rows for the serial, batch
        /// and distribution-numbered details of each line, rows for additional cancellation items,
        /// and metadata container values on the last record. Details are changed in place as lines
        /// are processed. Each line needs a warehouse, either its own or the document's, and at
        /// least one detail.
        /// </summary>
        private void CreateInventoryTransfer_v2(string businessPartnerCode, DateTime postingDate, string documentTime, string suCode, string remarks, string warehouse, IEnumerable<InventoryTransferLine> lines, IEnumerable<AdditionalCancellationLineItem> additionalCancellationItems, IEnumerable<MetadataContainer> containers, InventoryTransfer inventoryTransfer, bool validateOnly = false)
        {
            // An empty suCode falls back to the configured DefaultSU. That value filters details
            // below, while toSU is derived from it through SUCodeOrDefault.
            if (String.IsNullOrEmpty(suCode))
                suCode = SessionManager.Configuration.DefaultSU;

            // An approver is named only for non-interactive transfers: the posted
            // NonInteractiveApprover, else the configured one, else the literal "DEFAULTAPPROVER".
            // Interactive transfers pass null. Example: Interactive false, an empty posted
            // approver and a configured name give the configured name.
            var noninteractiveapprover = inventoryTransfer.Interactive == false
                ? (string.IsNullOrEmpty(inventoryTransfer.NonInteractiveApprover)
                    ? (string.IsNullOrEmpty(SessionManager.Configuration.NonInteractiveApprover) ? "DEFAULTAPPROVER" : SessionManager.Configuration.NonInteractiveApprover)
                    : inventoryTransfer.NonInteractiveApprover)
                : null;

            // Prepare runs first, before the header and any row are added to the facade.
            TransferFacade.Prepare(CylaLiaBaseServer);

            // A null documentTime is sent as "0".
            TransferFacade.AddHeaderData(businessPartnerCode, postingDate, noninteractiveapprover, documentTime ?? "0");

            // toSU is the target SU used for the rows, derived from the defaulted suCode.
            var toSU = SessionManager.SUCodeOrDefault(suCode);

            // Lines are handled in posted order, and all their rows come before the cancellation
            // items and the container values.
            foreach (var line in lines)
            {
                // A line with an empty warehouse uses the document warehouse, so a line warehouse
                // of "" with document warehouse "W1" gives "W1". When both are missing,
                // ArgumentNullException is thrown.
                var fromWhsCode = string.IsNullOrEmpty(line.Warehouse) ? warehouse : line.Warehouse;
                if (fromWhsCode == null)
                    throw new ArgumentNullException(nameof(warehouse));
                // Every line needs at least one detail, or the build stops with an exception.
                if (line.Details.Count == 0)
                    throw new ArgumentNullException("line must have at least 1 element in Details");

                List<LineDetail> itemDetails = new List<LineDetail>();
                List<LineDetail> nonItemDetails = new List<LineDetail>();
                // For each unit entry, the line's item details are added to itemDetails when their
                // Uom equals the entry code, their FromUoM equals the line Uom, and their SUCode
                // equals suCode. A code listed twice in Uoms adds the same details twice.
                foreach (var uom in line.Uoms)
                {
                    var currentDetail = line.Details.Where(x =>
                            x.ItemCode == line.ItemCode && x.Uom == uom.UomCode && x.FromUoM == line.Uom &&
                            x.SUCode == suCode)
                        .Select(a =>
                        {
                            // The side effect inside Select runs when ToList enumerates, so each
                            // matched detail's FromSUCode is overwritten with the line's
                            // FromSUCode.
                            a.FromSUCode = line.FromSUCode;
                            return a;
                        })
                        .ToList();

                    // Reassigned on every unit pass, so after the loop it holds only the last
                    // pass's result. That result holds bin-managed details that differ in FromUoM,
                    // SUCode, warehouse source, FromSUCode or transferability, plus any detail of
                    // another item or another FromUoMCode.
                    nonItemDetails =
                        line.Details.Where(
                            x =>
                                (x.ManagedBy == ManagedBy.Bin &&
                                 (x.FromUoM != line.Uom || x.SUCode != suCode || (fromWhsCode != line.Warehouse) || (x.FromSUCode != line.FromSUCode) ||
                                  x.IsNotTransfable())) ||
                                x.ItemCode != line.ItemCode || x.FromUoMCode != uom.UomCode).ToList();

                    // itemDetails grows across unit entries, while nonItemDetails is replaced each
                    // time.
                    itemDetails.AddRange(currentDetail);
                }
                // Runs only when the warehouse came from the document fallback. Details in another
                // warehouse then take FromUoM from the line's first detail.
                if (nonItemDetails.Count > 0 && (fromWhsCode != line.Warehouse))
                {
                    foreach (var detail in nonItemDetails)
                    {
                        if (detail.Warehouse != fromWhsCode)
                            detail.FromUoM = line.Details[0].FromUoM;
                    }

                }
                // Only serial- and batch-managed lines get grouped rows here. Other ManagedBy
                // values go straight to the distribution-number pass below.
                switch (line.ManagedBy)
                {
                    case ManagedBy.SerialNumber:
                        // A serial detail qualifies when it carries MfrSerialNumbers, or when it
                        // has ItemSerials with at least one SerialBatchDetails entry and no serial
                        // from-to marker. Qualifying details are grouped by MfrSerialNumbers,
                        // UnitPrice and FromUoMAbsEntry, with quantities summed. Example: two
                        // details with the same serials, price 5 and unit entry 1, and quantities
                        // 2 and 3, become one operation of 5 that uses the first detail.
                        var detailsGroupedBySerials = itemDetails.Where(
                            x =>
                                !string.IsNullOrEmpty(x.MfrSerialNumbers) ||
                                !(string.IsNullOrEmpty(x.ItemSerials) ||
                                  !x.SerialBatchDetails.Any() ||
                                  x.ItemSerialsFromTo == "CylaLia.Core2.Serial.FromTo")).GroupBy(
                                      a => new { a.MfrSerialNumbers, a.UnitPrice, a.FromUoMAbsEntry })
                                  .Select(x => new
                                  {
                                      Quantity = x.Sum(z => z.Quantity.toDouble()),
                                      Details = x.First(),
                                  });

                        // Details marked with the serial from-to value are grouped by item,
                        // ItemSerials, marker and UnitPrice. Each group's quantity sums the
                        // Quantity of every detail's first SerialBatchDetails entry, so those
                        // lists must not be empty.
                        var serialDetailsGroupedByFromTo = itemDetails.Where(
                            x =>
                                !string.IsNullOrEmpty(x.ItemSerialsFromTo) &&
                                x.ItemSerialsFromTo == "CylaLia.Core2.Serial.FromTo").GroupBy(
                                    it => new
                                    {
                                        it.ItemCode,
                                        it.ItemSerials,
                                        it.ItemSerialsFromTo,
                                        it.UnitPrice
                                    }).Select(bg => new
                                    {
                                        Quantity = bg.Sum(a => a.SerialBatchDetails.First().Quantity),
                                        Details = bg.First()
                                    }
                                );

                        // Both groupings are lazy queries. Any and the foreach below each evaluate
                        // them against itemDetails.
                        var serialOperations = detailsGroupedBySerials.Concat(serialDetailsGroupedByFromTo);
                        // Uses the first grouping's filter, so a line whose serial details all
                        // carry the from-to marker leaves this list empty and adds no serial rows.
                        var itemsWithSerials = itemDetails.Where(
                            x =>
                                !string.IsNullOrEmpty(x.MfrSerialNumbers) ||
                                !(string.IsNullOrEmpty(x.ItemSerials) ||
                                  !x.SerialBatchDetails.Any() ||
                                  x.ItemSerialsFromTo == "CylaLia.Core2.Serial.FromTo")).ToList();

                        // Rows are added only when some operation exists and at least one detail
                        // passes the first serial filter.
                        if (serialOperations != null && serialOperations.Any() && itemsWithSerials.Count > 0)
                        {
                            // Item data is read once per line from the facade and reused for every
                            // serial row.
                            var cacheItem = TransferFacade.GetItemDetails(line.ItemCode);

                            foreach (var serialOperation in serialOperations)
                            {
                                var detail = serialOperation.Details;

                                // The row's source SU is the line's FromSUCode, or the session SU
                                // if that is missing. The unit entry falls back to the item's
                                // NumInSale. The metadata business item code is sent only when
                                // barcode scanning is enabled, otherwise an empty string.
                                TransferFacade.AddRow(
                                    line.FromSUCode ?? SessionManager.SUCode,
                                    detail.FromUoMAbsEntry ?? cacheItem.Item.NumInSale,
                                    fromWhsCode,
                                    toSU,
                                    warehouse,
                                    line.ItemCode,
                                    cacheItem.Item.NumInSale,
                                    detail.MetaDataContainers,
                                    SessionManager.EnableBarcodeScanning ? cacheItem.MetadataBusinessItem.Code : string.Empty,
                                    line.ManagedBy.ToString(),
                                    serialOperation.Quantity,
                                    line.Uom,
                                    line.FromLicensePlateId,
                                    detail.ItemSerials,
                                    detail.ItemSerialsFromTo,
                                    detail.MfrSerialNumbers,
                                    detail.UnitPrice);
                                // For every SUPallets entry of the detail, rows of the details
                                // object for the row just added are deleted by index and the
                                // deletions are accepted. A detail with no pallets keeps them.
                                var lastobj = TransferFacade.GetLastAddRowDetails();
                                foreach (var pallet in detail.SUPallets)
                                {
                                    for (int docLineNum = 0; docLineNum < lastobj.Rows.Count; docLineNum++)
                                    {
                                        lastobj.Rows[docLineNum].Delete();
                                    }
                                    lastobj.AcceptChanges();
                                }
                            }
                        }

                        break;
                    // Batch details marked with the batch from-to value each give one row with
                    // their own quantity, without grouping.
                    case ManagedBy.BatchNumber:
                        {
                            var batchOperations = itemDetails.Where(
                               x =>
                                   !string.IsNullOrEmpty(x.ItemSerialsFromTo) &&
                                   x.ItemSerialsFromTo == "CylaLia.Core2.Batch.FromTo").Select(it => new
                                   {
                                       Quantity = it.Quantity,
                                       Details = it
                                   });

                            if (batchOperations != null && batchOperations.Any())
                            {
                                // Item data is fetched only when at least one batch operation
                                // exists.
                                var cacheItem = TransferFacade.GetItemDetails(line.ItemCode);

                                foreach (var category in batchOperations)
                                {
                                    var detail = category.Details;
                                    // Batch rows take the same source SU, unit entry and barcode
                                    // fallbacks as the serial rows.
                                    TransferFacade.AddRow(
                                        line.FromSUCode ?? SessionManager.SUCode,
                                        detail.FromUoMAbsEntry ?? cacheItem.Item.NumInSale,
                                        fromWhsCode,
                                        toSU,
                                        warehouse,
                                        line.ItemCode,
                                        cacheItem.Item.NumInSale,
                                        detail.MetaDataContainers,
                                        SessionManager.EnableBarcodeScanning ? cacheItem.MetadataBusinessItem.Code : string.Empty,
                                        line.ManagedBy.ToString(),
                                        category.Quantity.toDouble(),
                                        line.Uom,
                                        line.FromLicensePlateId,
                                        detail.ItemSerials,
                                        detail.ItemSerialsFromTo,
                                        detail.MfrSerialNumbers,
                                        detail.UnitPrice);

                                    // Same pallet handling as for the serial rows.
                                    var lastobj = TransferFacade.GetLastAddRowDetails();
                                    foreach (var pallet in detail.SUPallets)
                                    {
                                        for (int docLineNum = 0; docLineNum < lastobj.Rows.Count; docLineNum++)
                                        {
                                            lastobj.Rows[docLineNum].Delete();
                                        }
                                        lastobj.AcceptChanges();
                                    }
                                }
                            }
                        }
                        break;
                }

                // Second pass, per unit entry: transferable details of the item that match unit,
                // FromUoM and FromSUCode get one row each, but only when the line's own warehouse
                // was used.
                foreach (var uom in line.Uoms)
                {
                    // fromWhsCode == line.Warehouse is false after the document-warehouse
                    // fallback, so such lines add no rows in this pass. Example: a line warehouse
                    // of "" with document warehouse "W1" gives an empty list.
                    List<LineDetail> currentItemDetails =
                        itemDetails.Where(x => x.ItemCode == line.ItemCode && x.Uom == uom.UomCode && x.FromUoM == line.Uom && (fromWhsCode == line.Warehouse) && (x.FromSUCode == line.FromSUCode) && (!x.IsNotTransfable())).ToList();

                    // Item data is fetched once per unit entry.
                    var cacheItem = TransferFacade.GetItemDetails(line.ItemCode);
                    foreach (var detail in currentItemDetails)
                    {
                        // Details without a DistNumber are skipped here.
                        if (detail.DistNumber != null)
                        {
                            // Bin choice: when the detail has an SUCode other than toSU and the
                            // item manages serial numbers, a detail without FromLicensePlates uses
                            // its BinAbsEntry when non-zero, else the default bin for the source
                            // warehouse and detail SU. A detail with FromLicensePlates uses its
                            // BinAbsEntry as is. All other cases use the default bin. Example:
                            // SUCode "S2", toSU "S1", a serial-managed item and BinAbsEntry "0"
                            // give GetDefaultBin(fromWhsCode, "S2"). The license plate falls back
                            // to the line's only when the detail has no SUCode.
                            TransferFacade.AddRow(
                                detail.FromSUCode ?? SessionManager.SUCode,
                                detail.FromUoMAbsEntry ?? cacheItem.Item.NumInSale,
                                // 2017-09-27 Added check if its a transfer. Fires error when transfering SUPallets
                                !string.IsNullOrEmpty(detail.SUCode) && (detail.SUCode != toSU) && cacheItem.Item.ManageSerialNumbers == BoYesNoEnum.tYES
                                    ? (detail.FromLicensePlates == null
                                        ? (detail.BinAbsEntry.toInt() != 0
                                            ? detail.BinAbsEntry.toInt()
                                            : TransferFacade.GetDefaultBin(
                                                fromWhsCode,
                                                detail.SUCode)
                                          )
                                        : detail.BinAbsEntry.toInt())
                                    : TransferFacade.GetDefaultBin(
                                        fromWhsCode,
                                        detail.SUCode),
                                detail.Warehouse,
                                !string.IsNullOrEmpty(detail.SUCode) && cacheItem.Item.ManageSerialNumbers == BoYesNoEnum.tYES ? detail.SUCode : toSU,
                                warehouse,
                                line.ItemCode,
                                cacheItem.Item.NumInSale,
                                detail.MetaDataContainers,
                                SessionManager.EnableBarcodeScanning ? cacheItem.MetadataBusinessItem.Code : string.Empty,
                                uom.UomCode,
                                detail.Quantity.toDouble(),
                                detail.Uom,
                                detail.FromLicensePlateId == null ? (string.IsNullOrEmpty(detail.SUCode) ? line.FromLicensePlateId : null) : detail.FromLicensePlateId,
                                detail.ItemSerials,
                                detail.ItemSerialsFromTo,
                                detail.MfrSerialNumbers,
                                detail.UnitPrice,
                                detail.DistNumber);

                            // Pallet handling here matches the grouped rows: each pallet entry
                            // clears the rows of the last-added details.
                            var lastobj = TransferFacade.GetLastAddRowDetails();
                            foreach (var pallet in detail.SUPallets)
                            {
                                for (int docLineNum = 0; docLineNum < lastobj.Rows.Count; docLineNum++)
                                {
                                    lastobj.Rows[docLineNum].Delete();
                                }
                                lastobj.AcceptChanges();
                            }

                        }
                    }
                }
            }

            // Null additional items are skipped. An item with containers adds one bin-managed row
            // per container, reading ToSUCode, ContainerCode, Quantity, UoMCode and UnitPrice from
            // the container's Properties. Otherwise, one row is added from the item's first
            // license plate.
            if (additionalCancellationItems != null)
                foreach (var additionalCancellationItem in additionalCancellationItems)
                {
                    // Item data for additional items comes from ItemCache, not from the facade
                    // lookup used for lines.
                    var itemVersion = ItemCache.Instance.GetItemDetails(companyService, additionalCancellationItem.ItemCode, false);

                    // A non-empty Containers list takes precedence over license plates.
                    if (additionalCancellationItem.Containers.Count > 0)
                    {
                        //container
                        foreach (var subBusinessItemContainer in additionalCancellationItem.Containers)
                        {
                            // The source SU is always the session SU. The container code is sent
                            // only when barcode scanning is enabled, and the serial fields stay
                            // null.
                            TransferFacade.AddRow(
                                SessionManager.SUCode,
                                itemVersion.Item.NumInSale,
                                additionalCancellationItem.FromWarehouse,
                                subBusinessItemContainer.Properties["ToSUCode"],
                                additionalCancellationItem.Warehouse,
                                additionalCancellationItem.ItemCode,
                                itemVersion.Item.NumInSale,
                                additionalCancellationItem.MetaDataContainers,
                                SessionManager.EnableBarcodeScanning ? subBusinessItemContainer.Properties["ContainerCode"] : string.Empty,
                                ManagedBy.Bin.ToString(),
                                subBusinessItemContainer.Properties["Quantity"].toDouble(),
                                subBusinessItemContainer.Properties["UoMCode"],
                                additionalCancellationItem.FromLicensePlateId,
                                null,
                                null,
                                null,
                                subBusinessItemContainer.Properties["UnitPrice"].toDouble());
                        }
                    }
                    else
                    {
                        //Lp
                        var lp = additionalCancellationItem.LicensePlates.First();
                        // Uses the license plate taken just above. An item with neither containers
                        // nor license plates fails there, because First throws
                        // InvalidOperationException. The row carries no metadata containers,
                        // from-license-plate id or unit price.
                        TransferFacade.AddRow(
                                SessionManager.SUCode,
                                itemVersion.Item.NumInSale,
                                additionalCancellationItem.FromWarehouse,
                                lp.Properties["ToSUCode"],
                                additionalCancellationItem.Warehouse,
                                additionalCancellationItem.ItemCode,
                                itemVersion.Item.NumInSale,
                                null,
                                SessionManager.EnableBarcodeScanning ? lp.Properties["FromLicensePlate"] : string.Empty,
                                ManagedBy.Bin.ToString(),
                                lp.Properties["Quantity"].toDouble(),
                                lp.Properties["UoMCode"],
                                null,
                                null,
                                null,
                                null,
                                null);
                    }
                }

            // Metadata containers are attached after all rows. For each pallet, every distinct
            // child Code under ContainerObject adds one copy of the whole pallet container tree,
            // not a copy of the child. Example: children with codes A, A and B add two copies.
            foreach (var container in containers)
            {
                foreach (var sub in container.Pallets)
                {
                    // The seen-code list starts fresh for each pallet, so the same code under two
                    // pallets is added twice.
                    List<string> LineMetadataContainerCodes = new List<string>();

                    // Walks the children stored under ContainerObject of the pallet's container.
                    foreach (var cont in sub.SubBusinessItemContainer.GetPropertyValue(MetadataContainerProps.ContainerObject))
                    {
                        if (LineMetadataContainerCodes.Contains(cont.GetPropertyValue(SubBusinessItemContainerProps.Code)))
                            continue;
                        else
                        {
                            LineMetadataContainerCodes.Add(cont.GetPropertyValue(SubBusinessItemContainerProps.Code));

                            var containerCopy = sub.SubBusinessItemContainer.CloneTree();

                            // Code gets the container's HeaderCode, ObjectType the parsed Object,
                            // DocumentEntry the facade's current DocEntry, and DocumentLine "-1".
                            // int.Parse throws FormatException when Object is not a whole number.
                            containerCopy.SetValue(MetadataContainerProps.Code, container.HeaderCode)
                                .SetValue(MetadataContainerProps.ObjectType, int.Parse(container.Object))
                                .SetValue(MetadataContainerProps.DocumentEntry, int.Parse(TransferFacade.DocEntry.ToString()))
                                .SetValue(MetadataContainerProps.DocumentLine, "-1")
                                .SetValue(MetadataContainerProps.PalletCode, sub.PalletCode)
                                .SetValue(MetadataContainerProps.TrayCode, sub.TrayCode);

                            // Both calls write to the facade's last record under the same key, so
                            // they rely on running after the rows added above.
                            TransferFacade.AddFieldValueToLastRecord("CylaLia-Logistics-Container", containerCopy);
                            TransferFacade.AddContainerValueToLastRecord("CylaLia-Logistics-Container", container.DistNumber);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Builder used by ValidateAndCreate and CreateInventoryTran. It follows the v2 steps with
        /// these differences: the line warehouse is used as is, details are matched on toSU, and
        /// serial and batch rows get no metadata containers, no barcode code and no pallet
        /// handling. It adds no cancellation items or container values, and it ends by recording
        /// the document.
        /// </summary>
        private void CreateInventoryTransfer(string businessPartnerCode,
            DateTime postingDate, string documentTime, string suCode, string remarks, string warehouse,
            IEnumerable<InventoryTransferLine> lines, IEnumerable<MetadataContainer> containers, InventoryTransfer transfer, bool validateOnly = false)
        {
            // Same DefaultSU fallback as in the v2 builder.
            if (String.IsNullOrEmpty(suCode))
                suCode = SessionManager.Configuration.DefaultSU;
            // Same approver rule as in the v2 builder: the posted name, then the configured one,
            // then "DEFAULTAPPROVER", and only when Interactive is false.
            var noninteractiveapprover = transfer.Interactive == false
                ? (string.IsNullOrEmpty(transfer.NonInteractiveApprover)
                    ? (string.IsNullOrEmpty(SessionManager.Configuration.NonInteractiveApprover) ? "DEFAULTAPPROVER" : SessionManager.Configuration.NonInteractiveApprover)
                    : transfer.NonInteractiveApprover)
                : null;

            // Prepare is called before any header or row is written.
            TransferFacade.Prepare(CylaLiaBaseServer);

            // A missing documentTime is sent as "0" here too.
            TransferFacade.AddHeaderData(businessPartnerCode, postingDate, noninteractiveapprover, documentTime ?? "0");

            var toSU = SessionManager.SUCodeOrDefault(suCode);

            foreach (var line in lines)
            {
                // The line's own warehouse is taken without fallback or null check.
                var fromWhsCode = line.Warehouse;
                // A line with no details stops the build before any of its rows are added.
                if (line.Details.Count == 0)
                    throw new ArgumentNullException("line must have at least 1 element in Details");

                List<LineDetail> itemDetails = new List<LineDetail>();
                List<LineDetail> nonItemDetails = new List<LineDetail>();
                foreach (var uom in line.Uoms)
                {
                    // Details are matched against toSU, the SUCodeOrDefault result, rather than
                    // against the raw suCode.
                    var currentDetail = line.Details.Where(x =>
                            x.ItemCode == line.ItemCode && x.Uom == uom.UomCode && x.FromUoM == line.Uom && x.SUCode == toSU)
                        .Select(a =>
                        {
                            // Matched details get the line's FromSUCode written into them, as in
                            // the v2 builder.
                            a.FromSUCode = line.FromSUCode;
                            return a;
                        })
                        .ToList();

                    // Recomputed on every unit pass: bin-managed details with a different FromUoM
                    // or SUCode, plus details of another item.
                    nonItemDetails =
                        line.Details.Where(
                            x =>
                                (x.ManagedBy == ManagedBy.Bin && (x.FromUoM != line.Uom || x.SUCode != toSU))
                                || x.ItemCode != line.ItemCode).ToList();

                    // Matches from every unit entry accumulate in itemDetails.
                    itemDetails.AddRange(currentDetail);
                }
                if (nonItemDetails.Count > 0 && (fromWhsCode != line.Warehouse))
                {
                    foreach (var detail in nonItemDetails)
                    {
                        if (detail.Warehouse != fromWhsCode)
                            detail.FromUoM = line.Details[0].FromUoM;
                    }

                }



                // Serial and batch lines get grouped rows; other ManagedBy values only reach the
                // distribution-number pass.
                switch (line.ManagedBy)
                {

                    case ManagedBy.SerialNumber:
                        // Same serial grouping as in the v2 builder: keyed by MfrSerialNumbers,
                        // UnitPrice and FromUoMAbsEntry, with quantities summed.
                        var detailsGroupedBySerials = itemDetails.Where(
                            x =>
                                !string.IsNullOrEmpty(x.MfrSerialNumbers) ||
                                !(string.IsNullOrEmpty(x.ItemSerials) ||
                                  !x.SerialBatchDetails.Any() ||
                                  x.ItemSerialsFromTo == "CylaLia.Core2.Serial.FromTo")).GroupBy(
                                      a => new { a.MfrSerialNumbers, a.UnitPrice, a.FromUoMAbsEntry })
                                  .Select(x => new
                                  {
                                      Quantity = x.Sum(z => z.Quantity.toDouble()),
                                      Details = x.First(),
                                  });

                        // Serial from-to details are grouped by item, serials, marker and price,
                        // and summed from each detail's first SerialBatchDetails entry.
                        var serialDetailsGroupedByFromTo = itemDetails.Where(
                            x =>
                                !string.IsNullOrEmpty(x.ItemSerialsFromTo) &&
                                x.ItemSerialsFromTo == "CylaLia.Core2.Serial.FromTo").GroupBy(
                                    it => new
                                    {
                                        it.ItemCode,
                                        it.ItemSerials,
                                        it.ItemSerialsFromTo,
                                        it.UnitPrice
                                    }).Select(bg => new
                                    {
                                        Quantity = bg.Sum(a => a.SerialBatchDetails.First().Quantity),
                                        Details = bg.First()
                                    }
                                );

                        var serialOperations = detailsGroupedBySerials.Concat(serialDetailsGroupedByFromTo);
                        // Serial rows are added only if some detail passes the first serial
                        // filter; from-to groups alone add nothing.
                        var itemsWithSerials = itemDetails.Where(
                            x =>
                                !string.IsNullOrEmpty(x.MfrSerialNumbers) ||
                                !(string.IsNullOrEmpty(x.ItemSerials) ||
                                  !x.SerialBatchDetails.Any() ||
                                  x.ItemSerialsFromTo == "CylaLia.Core2.Serial.FromTo")).ToList();

                        if (serialOperations != null && serialOperations.Any() && itemsWithSerials.Count > 0)
                        {
                            var cacheItem = TransferFacade.GetItemDetails(line.ItemCode);

                            foreach (var serialOperation in serialOperations)
                            {

                                var detail = serialOperation.Details;
                                // These rows take line.Warehouse as the source, with null metadata
                                // containers and barcode code.
                                TransferFacade.AddRow(
                                    line.FromSUCode ?? SessionManager.SUCode,
                                    detail.FromUoMAbsEntry ?? cacheItem.Item.NumInSale,
                                    line.Warehouse,
                                    toSU,
                                    warehouse,
                                    line.ItemCode,
                                    cacheItem.Item.NumInSale,
                                    null,
                                    null,
                                    line.ManagedBy.ToString(),
                                    serialOperation.Quantity,
                                    line.Uom,
                                    line.FromLicensePlateId,
                                    detail.ItemSerials,
                                    detail.ItemSerialsFromTo,
                                    detail.MfrSerialNumbers,
                                    detail.UnitPrice);
                            }
                        }

                        break;
                    case ManagedBy.BatchNumber:
                        {
                            // One row per batch detail carrying the batch from-to marker.
                            var batchOperations = itemDetails.Where(
                               x =>
                                   !string.IsNullOrEmpty(x.ItemSerialsFromTo) &&
                                   x.ItemSerialsFromTo == "CylaLia.Core2.Batch.FromTo").Select(it => new
                                   {
                                       Quantity = it.Quantity,
                                       Details = it
                                   });

                            if (batchOperations != null && batchOperations.Any())
                            {
                                var cacheItem = TransferFacade.GetItemDetails(line.ItemCode);

                                foreach (var category in batchOperations)
                                {
                                    var detail = category.Details;
                                    // Batch rows, like the serial rows here, send null metadata
                                    // containers and barcode code.
                                    TransferFacade.AddRow(
                                        line.FromSUCode ?? SessionManager.SUCode,
                                        detail.FromUoMAbsEntry ?? cacheItem.Item.NumInSale,
                                        line.Warehouse,
                                        toSU,
                                        warehouse,
                                        line.ItemCode,
                                        cacheItem.Item.NumInSale,
                                        null,
                                        null,
                                        line.ManagedBy.ToString(),
                                        category.Quantity.toDouble(),
                                        line.Uom,
                                        line.FromLicensePlateId,
                                        detail.ItemSerials,
                                        detail.ItemSerialsFromTo,
                                        detail.MfrSerialNumbers,
                                        detail.UnitPrice);
                                }

                            }
                        }
                        break;
                }

                foreach (var uom in line.Uoms)
                {
                    // Unlike the v2 pass, warehouse source and transferability are not checked;
                    // only unit, FromUoM and FromSUCode must match.
                    List<LineDetail> currentItemDetails =
                        itemDetails.Where(x => x.ItemCode == line.ItemCode && x.Uom == uom.UomCode && x.FromUoM == line.Uom && x.FromSUCode == line.FromSUCode).ToList();

                    // Item data is fetched once per unit entry.
                    var cacheItem = TransferFacade.GetItemDetails(line.ItemCode);
                    foreach (var detail in currentItemDetails)
                    {
                        // Only details with a DistNumber produce a row in this pass.
                        if (detail.DistNumber != null)
                        {
                            // Bin choice skips the v2 comparison with toSU: any serial-managed
                            // item with a detail SUCode follows the detail's bin rules, and the
                            // default bin is looked up with toSU when the detail SUCode is null.
                            // The target SU is null, instead of toSU, when the detail has no
                            // SUCode or the item is not serial-managed.
                            TransferFacade.AddRow(
                                detail.FromSUCode ?? SessionManager.SUCode,
                                detail.FromUoMAbsEntry ?? cacheItem.Item.NumInSale,
                                !string.IsNullOrEmpty(detail.SUCode) && cacheItem.Item.ManageSerialNumbers == BoYesNoEnum.tYES
                                    ? (detail.FromLicensePlates == null
                                        ? (detail.BinAbsEntry.toInt() != 0
                                            ? detail.BinAbsEntry.toInt()
                                            : TransferFacade.GetDefaultBin(
                                                fromWhsCode,
                                                detail.SUCode)
                                          )
                                        : detail.BinAbsEntry.toInt())
                                    : TransferFacade.GetDefaultBin(
                                        fromWhsCode,
                                        detail.SUCode == null ? toSU : detail.SUCode),
                                detail.Warehouse,
                                !string.IsNullOrEmpty(detail.SUCode) && cacheItem.Item.ManageSerialNumbers == BoYesNoEnum.tYES ? detail.SUCode : null,
                                warehouse,
                                line.ItemCode,
                                cacheItem.Item.NumInSale,
                                detail.MetaDataContainers,
                                SessionManager.EnableBarcodeScanning ? cacheItem.MetadataBusinessItem.Code : string.Empty,
                                uom.UomCode,
                                detail.Quantity.toDouble(),
                                detail.Uom,
                                detail.FromLicensePlateId == null ? (string.IsNullOrEmpty(detail.SUCode) ? line.FromLicensePlateId : null) : detail.FromLicensePlateId,
                                detail.ItemSerials,
                                detail.ItemSerialsFromTo,
                                detail.MfrSerialNumbers,
                                detail.UnitPrice,
                                detail.DistNumber);
                        }
                    }
                }
            }
            // Called once after all lines. An exception in any earlier step means it is never
            // reached.
            TransferFacade.RecordSAPDocument();
        }
        #endregion

    }
}
