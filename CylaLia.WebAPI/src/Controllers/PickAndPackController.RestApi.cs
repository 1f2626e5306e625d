/*
 * Serves the HTTP endpoints for pick-and-pack work: it reads and saves the GuiEngine settings,
 * decodes barcodes, loads pick lists and packs, and creates, changes and deletes packs. Most
 * actions check their input, pass the work to PickAndPackFactory, WmsPickListFactory or
 * DocumentFactory, and wrap the result in Ok. For picking, a scanned barcode goes through
 * BarcodeDecoder.DecodeBarcodeResult and then to PickAndPackRequestValidator, inside
 * WithTransaction. A null request body is answered in one of two ways: with BadRequest status plus
 * a ResultOrError translation key, or with a thrown CylaLiaBadRequestException. An empty lookup
 * comes back as InternalServerError wrapping CylaLiaNoContentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Services.PickAndPack;
using NLog;

namespace CylaLia.WebAPI.Controllers
{
  [TimeActionFilter]
  public partial class PickAndPackController : BaseController
  {
    /// <summary>
    /// Used by the barcode-decoding actions to record the full exception text before they turn the
    /// failure into a response.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Returns the GuiEngine value that the constant selects, as ToString text, so the client gets
    /// the enum name rather than a number. Any other constant throws ArgumentException.
    /// </summary>
    public IHttpActionResult Get(Rest.PickAndPack.Constant constant)
    {
      object obj;
      switch (constant)
      {
        case Rest.PickAndPack.Constant.ScanMode:
          obj = GuiEngine.ScanMode.ToString();
          break;
        case Rest.PickAndPack.Constant.PickItemMode:
          obj = GuiEngine.PickItemMode.ToString();
          break;
        case Rest.PickAndPack.Constant.ShowBinContentMode:
          obj = GuiEngine.ShowBinContentMode.ToString();
          break;
        default:
          throw new ArgumentException("constant");
      }
      return (IHttpActionResult) this.Ok((object) obj);
    }

    /// <summary>
    /// Both accepted values return the same GuiEngine.BatchNumberMode text, so the argument only
    /// decides whether the call is accepted. Any other value throws ArgumentException.
    /// </summary>
    public IHttpActionResult Get(Rest.PickAndPack.BatchNumberMode batchNumberMode)
    {
      object obj;
      switch (batchNumberMode)
      {
        case Rest.PickAndPack.BatchNumberMode.None:
          obj = GuiEngine.BatchNumberMode.ToString();
          break;
        case Rest.PickAndPack.BatchNumberMode.Collect:
          obj = GuiEngine.BatchNumberMode.ToString();
          break;
        default:
          throw new ArgumentException("batchNumberMode");
      }
      return (IHttpActionResult) this.Ok((object) obj);
    }

    /// <summary>
    /// Works the same way as the batch-number overload: None and Collect both return
    /// GuiEngine.SerialNumberMode as text.
    /// </summary>
    public IHttpActionResult Get(Rest.PickAndPack.SerialNumberMode serialNumberMode)
    {
      object obj;
      switch (serialNumberMode)
      {
        case Rest.PickAndPack.SerialNumberMode.None:
          obj = GuiEngine.SerialNumberMode.ToString();
          break;
        case Rest.PickAndPack.SerialNumberMode.Collect:
          obj = GuiEngine.SerialNumberMode.ToString();
          break;
        default:
          throw new ArgumentException("serialNumberMode");
      }
      return (IHttpActionResult) this.Ok((object) obj);
    }

    /// <summary>
    /// Builds a settings snapshot from the current GuiEngine state and the caller's UserName.
    /// </summary>
    public IHttpActionResult Get()
    {
      return (IHttpActionResult) this.Ok((object) new GuiEngineSettings(GuiEngine, this.UserName));
    }

    /// <summary>
    /// Copies each field of the body onto GuiEngine, casting the mode values to their Enums types,
    /// and calls Save only after every field is assigned. The response is rebuilt from GuiEngine,
    /// not echoed from the body, so it shows what the engine now holds.
    /// </summary>
    public IHttpActionResult Put(
      GuiEngineSettings guiEngineSettings)
    {
      // A null body gets BadRequest status and the ErrorSaveGUIEngineSettings message, and
      // GuiEngine is left untouched.
      if (guiEngineSettings == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorSaveGUIEngineSettings", Array.Empty<object>());
      }
      // BinEnabled is stored as EnableAreaCode. ProcessPickAndPackRequest later passes this value
      // to the barcode decoder, so saving it here affects how picking scans are decoded.
      GuiEngine.EnableAreaCode = guiEngineSettings.BinEnabled;
      GuiEngine.EnablePackaging = guiEngineSettings.PackagingEnabled;
      GuiEngine.EnforceBinCode = guiEngineSettings.EnforceBinCode;
      GuiEngine.EnablePutBackPickedQuantity = guiEngineSettings.TakeBackItemsEnabled;
      GuiEngine.PickItemMode = (Enums.PickItemSelectionMode) guiEngineSettings.PickItemMode;
      GuiEngine.ScanMode = (Enums.ScanMode) guiEngineSettings.ScanMode;
      GuiEngine.BatchNumberMode = (Enums.BatchNumberMode) guiEngineSettings.BatchNumberMode;
      GuiEngine.SerialNumberMode = (Enums.SerialNumberMode) guiEngineSettings.SerialNumberMode;
      GuiEngine.AutomaticallyPacking = guiEngineSettings.AutomaticallyPacking;
      GuiEngine.UnpackingEnabled = guiEngineSettings.UnpackingEnabled;
      GuiEngine.ShowDistNumberEnabled = guiEngineSettings.ShowDistNumberEnabled;
      GuiEngine.QuantityOverPickEnabled = guiEngineSettings.QuantityOverPickEnabled;
      GuiEngine.ShowBinContentMode = (Enums.ShowBinContentMode) guiEngineSettings.ShowBinContentMode;
      GuiEngine.ComponentScanning = guiEngineSettings.ComponentScanning;
      GuiEngine.CommentOnClosePickingModeWithoutDocumentCreation = guiEngineSettings.CommentOnClosePickingModeWithoutDocumentCreation;
      GuiEngine.Save();
      return (IHttpActionResult) this.Ok((object) new GuiEngineSettings(GuiEngine, this.UserName));
    }

    /// <summary>
    /// Runs one pick-and-pack scan and returns an empty BusinessItem. Any failure surfaces as an
    /// exception from ProcessPickAndPackRequest, not through the response body.
    /// </summary>
    public IHttpActionResult Post(
      PickAndPackRequest pickAndPackRequest)
    {
      ProcessPickAndPackRequest(pickAndPackRequest);
      return (IHttpActionResult) this.Ok((object) new BusinessItem());
    }

    private void ProcessPickAndPackRequest(
      PickAndPackRequest pickAndPackRequest)
    {
      // These checks run before WithTransaction, so a request without a body, a barcode or a
      // document type throws before any transaction work begins.
      if (pickAndPackRequest == null)
        throw new CylaLiaBadRequestException("PickAndPackRequest");
      if (string.IsNullOrEmpty(pickAndPackRequest.Barcode))
        throw new CylaLiaBadRequestException("BarCode");
      if (pickAndPackRequest.DocumentType == BusinessItemType.None)
        throw new CylaLiaBadRequestException("DocumentType");
      // Decoding and execution both run inside the same WithTransaction call.
      this.WithTransaction((Action) (() =>
      {
        // The second argument is GuiEngine.EnableAreaCode, the setting Put fills from BinEnabled.
        // The barcode-only Get passes false in this position instead.
        DecodedValues decodedValues = BarcodeDecoder.DecodeBarcodeResult(pickAndPackRequest.Barcode, GuiEngine.EnableAreaCode, false, true, true, true, new bool?());
        // An unmatched barcode fails here only when Catch is set. Otherwise execution goes on with
        // null or code-less decoded values, and the validator receives them as they are.
        if ((decodedValues == null || decodedValues.Code == null) && pickAndPackRequest.Catch)
          throw new ApplicationException(Translation.Instance.GetTranslation("BarCodeUnmatched", null));
        if (decodedValues != null)
        {
          // Stamps the request's document type on the decoded values. When the scan gave a
          // PickEntry but no PickLineId, PickLineNum is copied into PickLineId.
          decodedValues.DocumentType = new BusinessItemType?(pickAndPackRequest.DocumentType);
          if (!decodedValues.PickLineId.HasValue && decodedValues.PickEntry.HasValue)
            decodedValues.PickLineId = decodedValues.PickLineNum;
        }
        // The validator chooses an execution object from the engine, the request and the decoded
        // values, and Execute carries out the pick step.
        PickAndPackRequestValidator.GetPickAndPackRequestExecution(GuiEngine, pickAndPackRequest, decodedValues).Execute();
      }));
    }

    [Route("api/PickAndPack/UnRelatedDocuments/{pickListAbsEntry}")]
    [CylaLia.Base.RouteAnalyzer.VersionedAttributeRoute.RouteVersioning.VersionedRoute("api/PickAndPack/UnRelatedDocuments/{pickListAbsEntry}", 2)]
    public IHttpActionResult UndRelatedDocuments(int pickListAbsEntry)
    {
      // Besides the pick list entry from the route, this also passes ActualPackIdAbsEntry from the
      // controller.
      return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().GetUnRelatedDocuments(pickListAbsEntry, ActualPackIdAbsEntry));
    }

    [Route("api/PickAndPack/Packs/{pickListAbsEntry}")]
    [CylaLia.Base.RouteAnalyzer.VersionedAttributeRoute.RouteVersioning.VersionedRoute("api/PickAndPack/Packs/{pickListAbsEntry}", 2)]
    public IHttpActionResult GetPacks(int pickListAbsEntry)
    {
      return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().GetPacks(pickListAbsEntry));
    }

    /// <summary>
    /// Loads the pick list as simple items and then narrows or checks it. For example, with binCode
    /// "A1", only rows at SubBusinessItems index 1 whose Location passes EqualsICIC with "A1" are
    /// kept. If wmsLineNum is 3, at least one kept row must have WMSLineNum 3. If lineId is also
    /// given and non-negative, that same row must have a matching LineId.
    /// </summary>
    public IHttpActionResult Get(int pickListAbsEntry, int? wmsLineNum = null, int? lineId = null, string binCode = null)
    {
      List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> businessItems = WmsPickListFactory.Get().LoadSimple(pickListAbsEntry, true, false, true, false);
      // A missing or empty pick list is reported as no content.
      if (businessItems == null || businessItems.Count == 0)
        return (IHttpActionResult) this.InternalServerError((Exception) new CylaLiaNoContentException());
      // Only the first item's collection at index 1 is filtered.
      if (binCode != null && businessItems[0].SubBusinessItems[1] != null)
      {
        List<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer> list = businessItems[0].SubBusinessItems[1].Where(l => l.GetValue<string>("Location").EqualsICIC(binCode)).ToList();
        // If no row matches the bin code, the call returns no content instead of an empty list.
        if (list.Count == 0)
          return (IHttpActionResult) this.InternalServerError((Exception) new CylaLiaNoContentException());
        // The filtered rows replace the collection in place, so the response contains only the
        // matching bin's rows.
        businessItems[0].SubBusinessItems[1] = list;
      }
      // This is only an existence check; the rows are not narrowed to the matching line. A
      // negative lineId counts as absent: with wmsLineNum 3 and lineId -1, any row with WMSLineNum
      // 3 passes.
      if (wmsLineNum.HasValue && !businessItems[0].SubBusinessItems[1].Any(l => l.GetValue<int>("WMSLineNum") == wmsLineNum.Value && (!lineId.HasValue || lineId.Value < 0 || l.GetValue<int>("LineId") == lineId.Value)))
        return (IHttpActionResult) this.InternalServerError((Exception) new CylaLiaNoContentException());
      return (IHttpActionResult) this.Ok((object) businessItems);
    }

    /// <summary>
    /// Loads the full pick list and returns it whole if any row has a WMSLineNum property equal to
    /// wmsLineNum.
    /// </summary>
    public IHttpActionResult Get(int pickListAbsEntry, int wmsLineNum)
    {
      IBusinessItem businessItem = WmsPickListFactory.Get().Load(pickListAbsEntry, false, false, false, false, false, false);
      // Each row is first checked for a WMSLineNum property, so GetValue is only called on rows
      // that have one.
      if (!((CylaLia.WebAPI.Model.BusinessItem.BusinessItem) businessItem).Rows.Exists((Predicate<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer>) (r => r.Properties.Exists((Predicate<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>) (p => p.Name.EqualsICIC("WMSLineNum"))) && r.GetValue<int>("WMSLineNum") == wmsLineNum)))
        return (IHttpActionResult) this.InternalServerError((Exception) new CylaLiaNoContentException());
      return (IHttpActionResult) this.Ok((object) businessItem);
    }

    /// <summary>
    /// Only the SSCC search type is handled. The id is validated before the lookup, and any other
    /// type throws ArgumentException.
    /// </summary>
    public IHttpActionResult Get(Rest.CollectSearchType collectSearchType, string id)
    {
      List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> businessItems;
      switch (collectSearchType)
      {
        case Rest.CollectSearchType.SSCC:
          PickListValidator.ValidateSSCC(id);
          businessItems = WmsPickListFactory.Get().LoadByLicensePlateSSCC(id);
          break;
        default:
          throw new ArgumentException("collectSearchType");
      }
      // An empty result is reported as no content.
      if (businessItems.Count == 0)
        return (IHttpActionResult) this.InternalServerError((Exception) new CylaLiaNoContentException());
      return (IHttpActionResult) this.Ok((object) businessItems);
    }

    /// <summary>
    /// Only CreateIdentifierCount is supported, and the codes are validated before the factory
    /// counts identifiers for the pick list.
    /// </summary>
    public IHttpActionResult Get(Rest.LicensePlateOperation operation, int pickListAbsEntry, [FromUri] string[] codes)
    {
      switch (operation)
      {
        case Rest.LicensePlateOperation.CreateIdentifierCount:
          PickAndPackValidator.ValidateCodes(codes);
          return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().CreateIdentifierCount(pickListAbsEntry, codes));
        default:
          throw new ArgumentException("operation");
      }
    }

    /// <summary>
    /// Maps the requested model to the TreeNodes value of the same meaning and returns its name as
    /// text.
    /// </summary>
    public IHttpActionResult Get(Rest.PickListModel pickListModel)
    {
      object obj;
      switch (pickListModel)
      {
        case Rest.PickListModel.Normal:
          obj = TreeNodes.Normal.ToString();
          break;
        case Rest.PickListModel.Warehouse:
          obj = TreeNodes.Warehouse.ToString();
          break;
        case Rest.PickListModel.Location:
          obj = TreeNodes.Location.ToString();
          break;
        default:
          throw new ArgumentException("pickListModel");
      }
      return (IHttpActionResult) this.Ok((object) obj);
    }

    /// <summary>
    /// Creates a pack from the body fields. A null body gets BadRequest status with
    /// ErrorPackCreation.
    /// </summary>
    public IHttpActionResult Post(PackCreationRequest packCreationRequest)
    {
      if (packCreationRequest == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorPackCreation", Array.Empty<object>());
      }
      return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().CreatePack(packCreationRequest.PickListAbsEntry, packCreationRequest.PackTypeAbsEntry, packCreationRequest.RelatedToId, packCreationRequest.WarehouseCode, packCreationRequest.BinCode, packCreationRequest.BinAbsEntry));
    }

    /// <summary>
    /// Changes the pack's status, then answers through PackDetailsModificationResult for the same
    /// pick list and pack.
    /// </summary>
    public IHttpActionResult Put(PackStatusUpdateRequest packStatusUpdateRequest)
    {
      if (packStatusUpdateRequest == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorPackChangeStatus", Array.Empty<object>());
      }
      ChangePackStatus(packStatusUpdateRequest);
      return this.PackDetailsModificationResult(packStatusUpdateRequest.PickListAbsEntry, packStatusUpdateRequest.PackAbsEntry);
    }

    private void ChangePackStatus(
      PackStatusUpdateRequest request)
    {
      // The Open flag from the request is passed unchanged to the factory.
      PickAndPackFactory.Get().ChangePackStatus(request.PickListAbsEntry, request.PackAbsEntry, request.Open);
    }

    /// <summary>
    /// Changes the pack barcode, then raises OnSubItemModified on the returned pack with a tracking
    /// path built from both entries. For example, pick list 12 and pack 5 give a path built from
    /// "SubBusinessItem.Properties[Pick/Pack_PickListAbsEntry=12&amp;Pick/Pack_PackAbsEntry=5]".
    /// </summary>
    public IHttpActionResult Put(PackageBarCodeUpdateRequest packageBarCodeUpdateRequest)
    {
      if (packageBarCodeUpdateRequest == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorPackChangeBarCode", Array.Empty<object>());
      }
      CylaLia.WebAPI.Model.BusinessItem.BusinessItem pack = PickAndPackFactory.Get().ChangePackBarCode(packageBarCodeUpdateRequest.PickListAbsEntry, packageBarCodeUpdateRequest.PackAbsEntry, packageBarCodeUpdateRequest.BarCode);
      BusinessItemEventArgs itemEventArgs = new BusinessItemEventArgs(this.RequestGuid)
      {
        BusinessItem = pack,
        BusinessItemPath = CylaLia.WebAPI.Model.BusinessItem.BusinessItem.GetTrackingPath(pack, "SubBusinessItem.Properties[Pick/Pack_PickListAbsEntry=" + packageBarCodeUpdateRequest.PickListAbsEntry.ToString() + "&Pick/Pack_PackAbsEntry=" + packageBarCodeUpdateRequest.PackAbsEntry.ToString() + "]")
      };
      // The event is raised only when a handler is attached to the pack.
      if (pack.OnSubItemModified != null)
        pack.OnSubItemModified((object) pack, itemEventArgs);
      // The response comes from EnsurePackMetadata, called with only the pick list and pack
      // entries; the other ids are null and the out flag is discarded.
      return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().EnsurePackMetadata(this.RequestGuid, new int?(packageBarCodeUpdateRequest.PickListAbsEntry), new int?(packageBarCodeUpdateRequest.PackAbsEntry), new int?(), new int?(), new int?(), out bool _));
    }

    /// <summary>
    /// Updates the pack's relation info, then answers through PackDetailsModificationResult just as
    /// the status change does.
    /// </summary>
    public IHttpActionResult Put(PackRelationInfoUpdateRequest packRelationInfoUpdateRequest)
    {
      if (packRelationInfoUpdateRequest == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorPackRelationInfoModify", Array.Empty<object>());
      }
      EditPackRelationInfo(packRelationInfoUpdateRequest);
      return this.PackDetailsModificationResult(packRelationInfoUpdateRequest.PickListAbsEntry, packRelationInfoUpdateRequest.PackAbsEntry);
    }

    private void EditPackRelationInfo(
      PackRelationInfoUpdateRequest request)
    {
      // Passes the UDF related base entry and type unchanged to the factory.
      PickAndPackFactory.Get().EditPackRelationInfo(request.PickListAbsEntry, request.PackAbsEntry, request.UDFRelatedBaseEntry, request.UDFRelatedType);
    }

    /// <summary>
    /// Deletes the pack, and returns an empty Ok on success.
    /// </summary>
    public IHttpActionResult Delete(PackDeletionRequest packDeletionRequest)
    {
      if (packDeletionRequest == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorPackDeletion", Array.Empty<object>());
      }
      PickAndPackFactory.Get().DeletePack(packDeletionRequest.PickListAbsEntry, packDeletionRequest.PackAbsEntry);
      return (IHttpActionResult) this.Ok();
    }

    /// <summary>
    /// Decodes a single barcode for display. A decoding failure does not fail the request: the
    /// error is recorded in the container and an empty DecodedValues is returned with Ok.
    /// </summary>
    public IHttpActionResult Get(string barcode)
    {
      // Starts with null messages; the container receives an entry only through addErrorToList in
      // the catch block.
      ErrorContainer decodedBarcodeInformationError = new ErrorContainer()
      {
        ErrorMessage = null,
        InternalErrorMessage = null
      };
      DecodedValues decodedValue;
      try
      {
        // A null result or a missing Code is turned into BarcodeFormatException, so it goes
        // through the same catch block as decoder exceptions.
        decodedValue = BarcodeDecoder.DecodeBarcodeResult(barcode, false, false, true, true, true, new bool?());
        if (decodedValue == null || decodedValue.Code == null)
          throw new BarcodeFormatException(barcode);
      }
      catch (Exception ex)
      {
        Logger.Error(ex.ToString());
        DecodingError error = new DecodingError()
        {
          BarcodeError = Translation.Instance.GetTranslation("BarcodeErrorMessage", null),
          AdditionalInfo = ex.Message,
          ParserInfo = ex.StackTrace
        };
        // A CheckDigitException maps to CheckDigitIncorrect and a BarcodeFormatException to
        // NotNumber. Any other exception leaves BarcodeDecodingError unset.
        if (ex is CheckDigitException)
          error.BarcodeDecodingError = DecodingError.BarcodeDecodingErrorType.CheckDigitIncorrect;
        else if (ex is BarcodeFormatException)
          error.BarcodeDecodingError = DecodingError.BarcodeDecodingErrorType.NotNumber;
        decodedBarcodeInformationError.addErrorToList(error);
        // An empty value array gives DecodedBarcodeInformation a non-null DecodedValues even on
        // failure.
        decodedValue = new DecodedValues(new BarcodeValue[0]);
      }
      return (IHttpActionResult) this.Ok((object) new DecodedBarcodeInformation(decodedValue, decodedBarcodeInformationError));
    }

    [Route("api/BarCodes/{barCode}/Packs/{warehouseCode}/AvailablePacksForWarehouse")]
    public IHttpActionResult GetAvailablePacksForWarehouse(string warehouseCode, string barCode)
    {
      // Both route segments are passed to the factory as they stand.
      return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().AvailablePacksForWarehouse(warehouseCode, barCode));
    }

    /// <summary>
    /// The model and warehouse checks run before the try block, so they throw. After that, any
    /// failure inside the try, including validation exceptions, becomes BadRequest with the
    /// BarcodeErrorMessage key.
    /// </summary>
    public IHttpActionResult Get(
      Rest.BusinessModel businessModel,
      string warehouseCode,
      string barCode)
    {
      if (businessModel != Rest.BusinessModel.PickList)
      {
        if (businessModel != Rest.BusinessModel.WarehouseDocuments)
          throw new ArgumentException("BusinessModel");
      }
      if (warehouseCode == null)
        throw new CylaLiaBadRequestException("warehouseCode");
      // The literal text "undefined" is rejected as a barcode.
      if (barCode.EqualsICIC("undefined"))
        throw new CylaLiaBadRequestException("barcode");
      try
      {
        // Decoded with the last two arguments false, unlike the other decoding calls in this
        // controller.
        DecodedValues decodedValue = BarcodeDecoder.DecodeBarcodeResult(barCode, false, false, true, true, false, false);
        if (decodedValue == null || decodedValue.Code == null)
          throw new BarcodeFormatException(barCode);
        // The unrelated-document check exists only on PickAndPackValidator, so any other validator
        // type is refused.
        if (!(Validator is PickAndPackValidator))
          throw new CylaLiaBadRequestException("Validator");
        ((PickAndPackValidator) Validator).ValidateUnrelated(decodedValue, warehouseCode);
        // When an SSCC is present the check on it always passes, so in practice an ItemCode is
        // required only for scans without an SSCC.
        bool isSSCC = !string.IsNullOrEmpty(decodedValue.SSCC);
        if (string.IsNullOrEmpty(isSSCC ? decodedValue.SSCC : decodedValue.ItemCode))
          throw new CylaLiaBadRequestException(isSSCC ? "SSCC" : "ItemCode");
        return (IHttpActionResult) this.Ok((object) DocumentFactory.Get().UnrelatedDocuments(businessModel, warehouseCode, decodedValue));
      }
      catch (Exception ex)
      {
        // The full exception is logged, but the client receives only the BarcodeErrorMessage key.
        Logger.Error(ex.ToString());
        return (IHttpActionResult) this.BadRequest("BarcodeErrorMessage");
      }
    }

    public IHttpActionResult Post(
      WarehouseDocumentPackRequest warehouseDocumentPackRequest)
    {
      // A null body throws CylaLiaBadRequestException instead of returning a ResultOrError
      // message.
      if (warehouseDocumentPackRequest == null)
        throw new CylaLiaBadRequestException("Data Is null");
      // The warehouse document is processed inside WithTransaction, and the resulting LicensePlate
      // is returned.
      LicensePlate licensePlate = this.WithTransaction<LicensePlate>((Func<LicensePlate>) (() => PickAndPackFactory.Get().ProccesWarehouseDocument(warehouseDocumentPackRequest)));
      return (IHttpActionResult) this.Ok((object) licensePlate);
    }

    public IHttpActionResult Get(
      TreeNodes treeNodes,
      int pickListAbsEntry,
      int wmsLineNum,
      int? pick_PackPackageAbsEntry = null,
      string binCode = null)
    {
      // Only the Location tree node with a non-empty binCode is accepted; the pack entry is
      // optional and passed on as it is.
      if (treeNodes != TreeNodes.Location)
        throw new ArgumentException("treeNodes");
      if (string.IsNullOrEmpty(binCode))
        throw new ArgumentException("binCode");
      return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().GetPickItemsByBinCode(pickListAbsEntry, wmsLineNum, pick_PackPackageAbsEntry, binCode));
    }

    /// <summary>
    /// Applies the pick operation to the collection, then reloads the pick list with the same
    /// LoadSimple flags as the filtered pick list Get. The response is therefore the refreshed
    /// list.
    /// </summary>
    public IHttpActionResult Put(
      Rest.PickAndPack.PickAndPackPickOperations pickAndPackPickOperations,
      PickAndPackRequestCollection pickAndPackRequestCollection)
    {
      // A null collection gets BadRequest status and the
      // ErrorPickAndPackRequestCollectionIncorrect message.
      if (pickAndPackRequestCollection == null)
      {
        this.SetStatus(HttpStatusCode.BadRequest);
        return (IHttpActionResult) this.ResultOrError("ErrorPickAndPackRequestCollectionIncorrect", Array.Empty<object>());
      }
      PickAndPackFactory.Get().EditPickEntry(pickAndPackPickOperations, pickAndPackRequestCollection);
      return (IHttpActionResult) this.Ok((object) WmsPickListFactory.Get().LoadSimple(pickAndPackRequestCollection.PickListAbsEntry, true, false, true, false));
    }

    public IHttpActionResult Get(
      Rest.PickAndPack.PickAndPackDetailsOperation pickAndPackDetailsOperation,
      int pickListAbsEntry,
      int packAbsEntry)
    {
      // Selects either the pack's details or its relation info for the given pick list and pack.
      switch (pickAndPackDetailsOperation)
      {
        case Rest.PickAndPack.PickAndPackDetailsOperation.loadByPack:
          return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().PackDetailsLoad(pickListAbsEntry, packAbsEntry));
        case Rest.PickAndPack.PickAndPackDetailsOperation.loadPackRelationInfo:
          return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().GetPackRelationInfo(pickListAbsEntry, packAbsEntry));
        default:
          throw new ArgumentException("PickAndPackDetailsOperation");
      }
    }

    public IHttpActionResult Get(
      Rest.PickAndPack.PickAndPackOperation pickAndPackOperation,
      Rest.PickAndPack.PickAndPackOperationType pickAndPackOperationType,
      int pickListAbsEntry,
      int[] warehouseDocumentEntries)
    {
      // The Id and List types both call the same CreatePack overload with the pick list entry and
      // the warehouse document entries. Any other operation or type throws
      // CylaLiaBadRequestException.
      switch (pickAndPackOperation)
      {
        case Rest.PickAndPack.PickAndPackOperation.CreatePack:
          switch (pickAndPackOperationType)
          {
            case Rest.PickAndPack.PickAndPackOperationType.Id:
              return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().CreatePack(pickListAbsEntry, warehouseDocumentEntries));
            case Rest.PickAndPack.PickAndPackOperationType.List:
              return (IHttpActionResult) this.Ok((object) PickAndPackFactory.Get().CreatePack(pickListAbsEntry, warehouseDocumentEntries));
            default:
              throw new CylaLiaBadRequestException("pickAndPackOperationType");
          }
        default:
          throw new CylaLiaBadRequestException("pickAndPackOperation");
      }
    }
  }
}
