/*
 * Forwards pick-and-pack and package/SU reallocation requests to WMSApiService and returns the
 * service result as the action result. Each action casts its IHttpActionResult argument to
 * Base.Models.ActionContainer and converts it with ToDTH before calling the service. The read
 * actions for remaining pick-list lines and open-material lines pass the returned BusinessItem
 * through PropagateHighlightProperty, which fills default properties and a DisplayQty text on
 * every line in place. The reallocate, move, add, detach and close actions each turn the incoming
 * SubBusinessItemContainer lines into DTH line objects, and several of them drop lines that
 * already carry an SuActionType property. DetachPackageAndSU writes the service result back onto
 * its input lines, and those lines are then marked with SuActionType.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base;
using NLog;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {

        #region Private members

        #endregion Private members

        #region Constructors

        /// <summary>
        /// Sets no state. The actions below depend only on their arguments and on WMSApiService.
        /// </summary>
        public PickAndPackController()
        {
        }

        #endregion Constructors


        #region Public members

        /// <summary>
        /// The first parameter is declared as IHttpActionResult but is always cast to
        /// Base.Models.ActionContainer, so any other runtime type throws InvalidCastException. The
        /// service result is returned unchanged, with no line post-processing.
        /// </summary>
        public object GetPickingForDocument(IHttpActionResult actionContainer, string id, bool showLines, bool connectFromWMSCore)
        {
            return WMSApiService.PickAndPack.GetPickingForDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, showLines, connectFromWMSCore);
        }

        /// <summary>
        /// The V2 lookup with a batch check flag. It differs from the next overload only by leaving
        /// out enableInventoryVerification.
        /// </summary>
        public object GetPickingForDocumentV2(IHttpActionResult actionContainer, string id, bool showLines, bool connectFromWMSCore, bool checkLineBatch)
        {
            return WMSApiService.PickAndPack.GetPickingForDocumentV2(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, showLines, connectFromWMSCore, checkLineBatch);
        }

        /// <summary>
        /// Same as the previous overload, plus the enableInventoryVerification flag, which is
        /// passed straight through.
        /// </summary>
        public object GetPickingForDocumentV2(IHttpActionResult actionContainer, string id, bool showLines, bool connectFromWMSCore, bool checkLineBatch, bool enableInventoryVerification)
        {
            return WMSApiService.PickAndPack.GetPickingForDocumentV2(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, showLines, connectFromWMSCore, checkLineBatch, enableInventoryVerification);
        }

        /// <summary>
        /// Looks up by sourceNumber and sourceDocType instead of a document id. The warehouse code
        /// and all flags are forwarded untouched.
        /// </summary>
        public object GetPickingForDocumentBySuOrOrderNo(IHttpActionResult actionContainer, string sourceNumber, int sourceDocType, bool showLines, bool connectFromWMSCore, bool checkLineBatch, bool enableInventoryVerification, bool withContent, string warehouse)
        {
            return WMSApiService.PickAndPack.GetPickingForDocumentBySuOrOrderNo(((Base.Models.ActionContainer)actionContainer).ToDTH(), sourceNumber, sourceDocType, showLines, connectFromWMSCore, checkLineBatch, enableInventoryVerification, withContent, warehouse);
        }

        /// <summary>
        /// Takes the same arguments as the previous action but calls the service's NonReturns
        /// variant. The result is returned as is.
        /// </summary>
        public object GetPickingForDocumentNonReturnsBySuOrOrderNo(IHttpActionResult actionContainer, string sourceNumber, int sourceDocType, bool showLines, bool connectFromWMSCore, bool checkLineBatch, bool enableInventoryVerification, bool withContent, string warehouse)
        {
            return WMSApiService.PickAndPack.GetPickingForDocumentNonReturnsBySuOrOrderNo(((Base.Models.ActionContainer)actionContainer).ToDTH(), sourceNumber, sourceDocType, showLines, connectFromWMSCore, checkLineBatch, enableInventoryVerification, withContent, warehouse);
        }

        /// <summary>
        /// Thin pass-through. The id is handed to the service as the source document number.
        /// </summary>
        public object GetBySourceDocumentNumber(IHttpActionResult actionContainer, string id)
        {
            return WMSApiService.PickAndPack.GetBySourceDocumentNumber(((Base.Models.ActionContainer)actionContainer).ToDTH(), id);
        }

        /// <summary>
        /// The service result is changed in place by PropagateHighlightProperty before it is
        /// returned, so the client gets the filled-in default properties and the DisplayQty text. A
        /// null result would fail inside that helper when it reads SubBusinessContainers.
        /// </summary>
        public object GetRemainingPickListLinesForDocument(IHttpActionResult actionContainer, string id)
        {
            BusinessItem container = WMSApiService.PickAndPack.GetRemainingPickListLinesForDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), id);
            PropagateHighlightProperty(container);
            return container;
        }

        /// <summary>
        /// Same post-processing as the id overload, but the document is looked up by source number
        /// and document type.
        /// </summary>
        public object GetRemainingPickListLinesForDocumentBySuOrOrderNo(IHttpActionResult actionContainer, string sourceNumber, int sourceDocType)
        {
            BusinessItem container = WMSApiService.PickAndPack.GetRemainingPickListLinesForDocumentBySuOrOrderNo(((Base.Models.ActionContainer)actionContainer).ToDTH(), sourceNumber, sourceDocType);
            PropagateHighlightProperty(container);
            return container;
        }

        /// <summary>
        /// Unlike the id-based overload and the _Withocut_ variant, this overload returns the
        /// service result without PropagateHighlightProperty. Its lines therefore lack Highlighted,
        /// the recomputed DisplayQty and the other defaults.
        /// </summary>
        public object GetRemainingPickListLinesForDocument(IHttpActionResult actionContainer, Base.Models.ActionContainer urlPath)
        {
            return WMSApiService.PickAndPack.GetRemainingPickListLinesForDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), urlPath.ToDTH());
        }

        /// <summary>
        /// Fetches the same lines as the urlPath overload and removes a line when its DisplayQty,
        /// as delivered by the service, is exactly "0/0" and its RelQtty is non-zero. For example,
        /// "0/0" with RelQtty 3 is removed, while "0/0" with RelQtty 0 is kept. The filter must run
        /// before PropagateHighlightProperty, because that helper overwrites DisplayQty.
        /// </summary>
        public object GetRemainingPickListLinesForDocument_Withocut_PickQty_With_RelQtty(IHttpActionResult actionContainer, Base.Models.ActionContainer urlPath)
        {
            BusinessItem businessItem = WMSApiService.PickAndPack.GetRemainingPickListLinesForDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), urlPath.ToDTH());

            foreach (SubBusinessItem subItem in businessItem.SubBusinessContainers)
            {
                // ToList takes the matching lines first, so removing them from _Items does not
                // change the sequence that is being enumerated.
                foreach (SubBusinessItemContainer item in subItem._Items.Where(q => q.Properties["DisplayQty"].ToString() == "0/0" && q.GetValue<double>("RelQtty") != 0).ToList())
                {
                    subItem._Items.Remove(item);
                }
            }
            // Post-processing is applied only to the lines that survived the filter.
            PropagateHighlightProperty(businessItem);
            return businessItem;
        }

        /// <summary>
        /// Open-material lines by document id, post-processed like the remaining-lines actions.
        /// </summary>
        public object GetPickLineswithOpenMaterial(IHttpActionResult actionContainer, string id)
        {
            BusinessItem container = WMSApiService.PickAndPack.GetPickLineswithOpenMaterial(((Base.Models.ActionContainer)actionContainer).ToDTH(), id);
            PropagateHighlightProperty(container);
            return container;
        }

        /// <summary>
        /// Open-material lines by source number and type, with the same post-processing.
        /// </summary>
        public object GetPickLineswithOpenMaterialBySuOrOrderNo(IHttpActionResult actionContainer, string sourceNumber, int sourceDocType)
        {
            BusinessItem container = WMSApiService.PickAndPack.GetPickLineswithOpenMaterialBySuOrOrderNo(((Base.Models.ActionContainer)actionContainer).ToDTH(), sourceNumber, sourceDocType);
            PropagateHighlightProperty(container);
            return container;
        }

        /// <summary>
        /// The urlPath form of the open-material lookup. Unlike the remaining-lines urlPath
        /// overload, it does run PropagateHighlightProperty.
        /// </summary>
        public object GetPickLineswithOpenMaterialByUrlPath(IHttpActionResult actionContainer, Base.Models.ActionContainer urlPath)
        {
            BusinessItem businessItem = WMSApiService.PickAndPack.GetPickLineswithOpenMaterialByUrlPath(((Base.Models.ActionContainer)actionContainer).ToDTH(), urlPath.ToDTH());
            PropagateHighlightProperty(businessItem);
            return businessItem;
        }

        /// <summary>
        /// soDocKeysList is forwarded as one string. Any splitting or parsing of the keys is left
        /// to the service.
        /// </summary>
        public object GetPickDocumentsLinkedToSOsAndStillOpen(IHttpActionResult actionContainer, string soDocKeysList)
        {
            return WMSApiService.PickAndPack.GetPickDocumentsLinkedToSOsAndStillOpen(((Base.Models.ActionContainer)actionContainer).ToDTH(), soDocKeysList);
        }

        /// <summary>
        /// V2 of the previous lookup, with the same single-string key list.
        /// </summary>
        public object GetPickDocumentsLinkedToSOsAndStillOpenV2(IHttpActionResult actionContainer, string soDocKeysList)
        {
            return WMSApiService.PickAndPack.GetPickDocumentsLinkedToSOsAndStillOpenV2(((Base.Models.ActionContainer)actionContainer).ToDTH(), soDocKeysList);
        }

        /// <summary>
        /// Same pattern for return documents, using rtDocKeysList.
        /// </summary>
        public object GetPickDocumentsLinkedToReturnsAndStillOpen(IHttpActionResult actionContainer, string rtDocKeysList)
        {
            return WMSApiService.PickAndPack.GetPickDocumentsLinkedToReturnsAndStillOpen(((Base.Models.ActionContainer)actionContainer).ToDTH(), rtDocKeysList);
        }

        /// <summary>
        /// Delivery lookup for a pick list by id, returned unchanged.
        /// </summary>
        public object GetDeliveryForPickListForDocument(IHttpActionResult actionContainer, string id)
        {
            return WMSApiService.PickAndPack.GetDeliveryForPickListForDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), id);
        }

        /// <summary>
        /// Delivery lookup by source number and document type.
        /// </summary>
        public object GetDeliveryForPickListForDocumentBySuOrOrderNo(IHttpActionResult actionContainer, string sourceNumber, int sourceDocType)
        {
            return WMSApiService.PickAndPack.GetDeliveryForPickListForDocumentBySuOrOrderNo(((Base.Models.ActionContainer)actionContainer).ToDTH(), sourceNumber, sourceDocType);
        }

        /// <summary>
        /// Delivery lookup addressed through a urlPath container.
        /// </summary>
        public object GetDeliveryForPickListForDocument(IHttpActionResult actionContainer, Base.Models.ActionContainer urlPath)
        {
            return WMSApiService.PickAndPack.GetDeliveryForPickListForDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), urlPath.ToDTH());
        }

        /// <summary>
        /// The body object must be a BusinessItem at runtime, because it is cast before ToDTH. Note
        /// that the service takes the container first and the action context second.
        /// </summary>
        public object UpdateLines(IHttpActionResult actionContainer, object container, string id)
        {
            return WMSApiService.PickAndPack.UpdateLines(((BusinessItem)container).ToDTH(), ((Base.Models.ActionContainer)actionContainer).ToDTH(), id);
        }

        /// <summary>
        /// Unpacks every field of the parameter object into separate service arguments.
        /// BusinessContainer is cast to BusinessItem, so it must hold that type.
        /// </summary>
        public object UpdateLinesWithDeltaSignature(IHttpActionResult actionContainer, [FromBody] UpdateLinesWithDeltaSignatureParameters updateLinesWithDeltaSignatureParameters, string id)
        {
            return WMSApiService.PickAndPack.UpdateLinesWithDeltaSignature(((BusinessItem)updateLinesWithDeltaSignatureParameters.BusinessContainer).ToDTH(), ((Base.Models.ActionContainer)actionContainer).ToDTH(), id, updateLinesWithDeltaSignatureParameters.WarehouseCode, updateLinesWithDeltaSignatureParameters.DestinationBinAbsEntry, updateLinesWithDeltaSignatureParameters.DestinationBinQty, updateLinesWithDeltaSignatureParameters.ConfirmationModeActive, updateLinesWithDeltaSignatureParameters.GenerateNewSU, updateLinesWithDeltaSignatureParameters.ConnectioId, updateLinesWithDeltaSignatureParameters.CloseDocumentButton);
        }

        /// <summary>
        /// Lines are converted with a lazy Select, so each ToDTH call runs only when the service
        /// enumerates the sequence.
        /// </summary>
        public object PickPackLine(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id)
        {
            return WMSApiService.PickAndPack.PickPackLine(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, linesParameters.Select(x => x.ToDTH()));
        }

        /// <summary>
        /// Same as the previous overload but without a document id.
        /// </summary>
        public object PickPackLine(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters)
        {
            return WMSApiService.PickAndPack.PickPackLine(((Base.Models.ActionContainer)actionContainer).ToDTH(), linesParameters.Select(x => x.ToDTH()));
        }

        /// <summary>
        /// Builds one ReallocationPackageAndSUPickListDTH per incoming line by reading nine keys
        /// through the indexer. ItemCode, SUCode and ToBin are read with ToString, so a null value
        /// for any of them throws. The numeric keys go through Convert, where an unconvertible
        /// value throws FormatException or InvalidCastException.
        /// </summary>
        public object ReallocatePackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument, int? SOLine = null)
        {
            List<ReallocationPackageAndSUPickListDTH> lines = new List<ReallocationPackageAndSUPickListDTH>();
            // The input is copied to a list once, so a lazily produced sequence is evaluated a
            // single time before the explicit enumerator walks it.
            IEnumerable<SubBusinessItemContainer> lst = linesParameters.ToList();
            IEnumerator<SubBusinessItemContainer> iterator = lst.GetEnumerator();
            while (iterator.MoveNext())
            {
                ReallocationPackageAndSUPickListDTH dthItem = new ReallocationPackageAndSUPickListDTH();
                dthItem.ItemCode = iterator.Current["ItemCode"].ToString();
                dthItem.LineId = Convert.ToInt32(iterator.Current["LineId"]);
                dthItem.Quantity = Convert.ToDouble(iterator.Current["Quantity"]);
                dthItem.Quantityinsu = Convert.ToDouble(iterator.Current["QuantityInSu"]);
                dthItem.RelQtty = Convert.ToDouble(iterator.Current["RelQtty"]);
                dthItem.SUCode = iterator.Current["SUCode"].ToString();
                dthItem.Pkl2LinNum = Convert.ToInt32(iterator.Current["Pkl2LinNum"]);
                dthItem.PickQtty = Convert.ToDouble(iterator.Current["PickQtty"]);
                dthItem.ToBin = iterator.Current["ToBin"].ToString();
                lines.Add(dthItem);
            }
            // Convert.ToBoolean on a string accepts "true" or "false" in any letter case and
            // returns false for null. Any other text throws FormatException.
            bool closeDocument = Convert.ToBoolean(CloseDocument);

            // SOLine is forwarded as given, so it is null when the caller leaves it out.
            return WMSApiService.ReallocationPackageAndSU.ReallocatePickListPackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id,lines, closeDocument,SOLine);
        }

        /// <summary>
        /// Assigns Package or SU to Delivery
        /// </summary>
        /// <param name="actionContainer"></param>
        /// <param name="linesParameters"></param>
        /// <param name="id"> Code of SU or Package </param>
        /// <param name="CloseDocument"></param>
        /// <returns></returns>
        public object ReallocatePackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument)
        {
            // This overload builds relation lines: Pkl2LinNum becomes PickListLineId, WMSLineNum
            // becomes WmsLineId, and PickQtty becomes RelQty. There is no SuActionType filter, so
            // every incoming line is sent. In C# source, a call with exactly four arguments binds
            // here, because this overload needs no default arguments.
            List<ReallocationPackageAndSUPickListRelationsDTH> lines = new List<ReallocationPackageAndSUPickListRelationsDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                ReallocationPackageAndSUPickListRelationsDTH dthItem = new ReallocationPackageAndSUPickListRelationsDTH();
                dthItem.PickListLineId = item.GetValue<int>("Pkl2LinNum");
                dthItem.LineId = item.GetValue<int>("LineId");
                dthItem.WmsLineId = item.GetValue<int>("WMSLineNum");
                dthItem.Quantity = item.GetValue<double>("Quantity");
                dthItem.RelQty = item.GetValue<double>("PickQtty");
                lines.Add(dthItem);
            }

            return WMSApiService.ReallocationPackageAndSU.ReallocatePickListPackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, Convert.ToBoolean(CloseDocument));
        }

        /// <summary>
        /// Assigns Package or SU to already existing SU
        /// </summary>
        /// <param name="actionContainer"></param>
        /// <param name="linesParameters"></param>
        /// <param name="id"></param>
        /// <param name="CloseDocument"></param>
        /// <returns></returns>
        public object ReallocatePackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument, bool IsSU = false)
        {
            // Only lines without an SuActionType property, compared case-insensitively by name,
            // become statement lines. Lines already processed by another action are therefore
            // skipped.
            List<ReallocationPackageAndSUStatementDTH> lines = new List<ReallocationPackageAndSUStatementDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {
                    ReallocationPackageAndSUStatementDTH dthItem = new ReallocationPackageAndSUStatementDTH();
                    // OnHandId from the line goes into the DTH's AbsEntry, and SuAbsEntry goes
                    // into TargetAbsEntry.
                    dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                    dthItem.LineId = item.GetValue<int>("LineId");
                    dthItem.TargetAbsEntry = item.GetValue<int>("SuAbsEntry");
                    // BaseSKU wins whenever TryGetSafe returns a non-null value for it; otherwise
                    // ItemCode is used. For example, BaseSKU "A1" with ItemCode "A1-BOX" yields
                    // "A1".
                    dthItem.ItemCode = (String)item.Properties.TryGetSafe("BaseSKU") == null ? (String)item.Properties.TryGetSafe("ItemCode") : (String)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    // The line's AbsEntry is copied into OnHandId only when the property exists
                    // and its string form is not empty. Otherwise OnHandId keeps its default.
                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "AbsEntry", System.StringComparison.InvariantCultureIgnoreCase))))
                        if (item.GetValue<string>("AbsEntry") != "")
                            dthItem.OnHandId = item.GetValue<int>("AbsEntry");
                    lines.Add(dthItem);
                }

            }
            // See the note on Convert.ToBoolean above. Only "true" or "false" text is valid here,
            // and null gives false.
            bool closeDocument = Convert.ToBoolean(CloseDocument);

            // IsSU chooses the target operation: SU-to-SU reallocation or package reallocation.
            // Both receive the same lines and close flag.
            if (IsSU) return WMSApiService.ReallocationPackageAndSU.ReallocateSUAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, closeDocument);
            else
                return WMSApiService.ReallocationPackageAndSU.ReallocatePackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, closeDocument);
        }

        /// <summary>
        /// Assigns Package or SU to DO
        /// </summary>
        /// <param name="actionContainer"></param>
        /// <param name="linesParameters"></param>
        /// <param name="id"></param>
        /// <param name="CloseDocument"></param>
        /// <returns></returns>
        public object ReallocatePackageAndSUStatement(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument, int? SOLine = null)
        {
            // Lines without SuActionType become statement lines. The optional keys
            // ParentItemDocKey, ParentWMSLineNum, OverriteWMSLineNum and WorkflowFromSU are copied
            // only when the line has them, so absent keys leave the DTH defaults in place.
            List<ReallocationPackageAndSUStatementDTH> lines = new List<ReallocationPackageAndSUStatementDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {
                    ReallocationPackageAndSUStatementDTH dthItem = new ReallocationPackageAndSUStatementDTH();
                    dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                    dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");

                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "ParentItemDocKey", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.ParentItemDocKey = item.GetValue<int>("ParentItemDocKey");

                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "ParentWMSLineNum", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.ParentWMSLineNum = item.GetValue<int>("ParentWMSLineNum");

                    // Only the exact lowercase text "y" sets the flag. "Y" or "yes" gives false.
                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "OverriteWMSLineNum", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.OverriteWMSLineNum = item.GetValue<string>("OverriteWMSLineNum") == "y" ? true : false;


                    if (item.GetValue<string>("SuActionType") == "ReallocateSUToDocument" && item.GetValue<string>("WMSLineNum").ToSafeInt() == 0)
                        dthItem.NewLine = true;

                    // Same BaseSKU-over-ItemCode choice as in the reallocation overload above.
                    dthItem.ItemCode = (String)item.Properties.TryGetSafe("BaseSKU") == null ? (String)item.Properties.TryGetSafe("ItemCode") : (String)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "WorkflowFromSU", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.WorkflowFromSU = item.GetValue<string>("WorkflowFromSU");
                    lines.Add(dthItem);
                }
            }
            bool closeDocument = Convert.ToBoolean(CloseDocument);
            // SOLine is forwarded as given, and is null by default.
            return WMSApiService.ReallocationPackageAndSU.ReallocatePackageAndSUStatement(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, closeDocument, SOLine);
        }

        /// <summary>
        /// A reduced form of ReallocatePackageAndSUStatement. It copies no parent or overwrite
        /// fields and takes no SOLine, but it still skips lines that carry SuActionType.
        /// </summary>
        public object ReallocatePackageAndSUStatementPick(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument)
        {
            List<ReallocationPackageAndSUStatementDTH> lines = new List<ReallocationPackageAndSUStatementDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {

                    ReallocationPackageAndSUStatementDTH dthItem = new ReallocationPackageAndSUStatementDTH();
                    dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                    dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");
                    dthItem.ItemCode = (String)item.Properties.TryGetSafe("BaseSKU") == null ? (String)item.Properties.TryGetSafe("ItemCode") : (String)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "WorkflowFromSU", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.WorkflowFromSU = item.GetValue<string>("WorkflowFromSU");
                    lines.Add(dthItem);
                }
            }
            bool closeDocument = Convert.ToBoolean(CloseDocument);

            return WMSApiService.ReallocationPackageAndSU.ReallocatePackageAndSUStatementPick(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, closeDocument);
        }

        /// <summary>
        /// Every incoming line is sent, with no SuActionType filter. The service result is used
        /// only to annotate the same lines, which are then returned to the caller.
        /// </summary>
        public object DetachPackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id)
        {
            List<ReallocationPackageAndSUStatementDTH> lines = new List<ReallocationPackageAndSUStatementDTH>();

            foreach (SubBusinessItemContainer item in linesParameters)
            {
                ReallocationPackageAndSUStatementDTH dthItem = new ReallocationPackageAndSUStatementDTH();
                dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                dthItem.LineId = item.GetValue<int>("LineId");
                dthItem.Quantity = item.GetValue<double>("Quantity");
                if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "WorkflowFromSU", System.StringComparison.InvariantCultureIgnoreCase))))
                    dthItem.WorkflowFromSU = item.GetValue<string>("WorkflowFromSU");
                lines.Add(dthItem);

            }

            // retSuNode.Statement is read below by position, pairing statement i with input line
            // i.
            var retSuNode = WMSApiService.ReallocationPackageAndSU.DetachPackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines);

            // The copy holds the same line objects, so properties added through retLst show up in
            // the returned linesParameters. If the service returns more statements than there are
            // lines, retLst[i] throws ArgumentOutOfRangeException.
            List<SubBusinessItemContainer> retLst = linesParameters.ToList();
            for (int i = 0; i < retSuNode.Statement.Count; i++)
            {
                var itm = retLst[i];

                // Marking a line DetachFromSU makes the filtering actions in this class skip it on
                // a later request, because they ignore lines that have SuActionType. An existing
                // SuActionType is kept.
                if (!((List<BusinessProperty>)itm.Properties).Exists(w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase)))
                    ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "SuActionType", Value = "DetachFromSU" });

                // NewSysNumber and NewPrimaryBinAbs are taken from the matching statement only for
                // lines whose WorkflowFromSU exists and is not null. Values that are already
                // present are never overwritten.
                if (((List<BusinessProperty>)itm.Properties).Exists((w => String.Equals((String)w.Name, "WorkflowFromSU", System.StringComparison.InvariantCultureIgnoreCase)))
                    && ((List<BusinessProperty>)itm.Properties).FirstOrDefault(w => String.Equals((String)w.Name, "WorkflowFromSU", System.StringComparison.InvariantCultureIgnoreCase)).Value != null)
                {
                    string workflowFromSU = (string)((List<BusinessProperty>)itm.Properties).FirstOrDefault(w => String.Equals((String)w.Name, "WorkflowFromSU", System.StringComparison.InvariantCultureIgnoreCase)).Value;

                    if (!((List<BusinessProperty>)itm.Properties).Exists(w => String.Equals((String)w.Name, "NewSysNumber", System.StringComparison.CurrentCultureIgnoreCase)))
                        ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "NewSysNumber", Value = retSuNode.Statement[i].NewSysNumber });
                    if (!((List<BusinessProperty>)itm.Properties).Exists(w => String.Equals((String)w.Name, "NewPrimaryBinAbs", System.StringComparison.CurrentCultureIgnoreCase)))
                        ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "NewPrimaryBinAbs", Value = retSuNode.Statement[i].NewPrimaryBinAbs });

                }
            }



            // The input lines are returned, now annotated, rather than retSuNode itself.
            return linesParameters;
        }

        /// <summary>
        /// Move lines also carry BinAbsEntry, ItemPrice and WhsCode, and the optional parent and
        /// overwrite keys are copied only when present. Lines with SuActionType are skipped, and
        /// SOLine is forwarded as given.
        /// </summary>
        public object MovePackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument, int? SOLine = null)
        {
            List<ReallocationPackageAndSUStatementMoveDTH> lines = new List<ReallocationPackageAndSUStatementMoveDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((string)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {
                    ReallocationPackageAndSUStatementMoveDTH dthItem = new ReallocationPackageAndSUStatementMoveDTH();
                    dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                    dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");
                    dthItem.ItemCode = (string)item.Properties.TryGetSafe("BaseSKU") == null ? (string)item.Properties.TryGetSafe("ItemCode") : (string)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    dthItem.BinAbsEntry = item.GetValue<int>("BinAbsEntry");
                    dthItem.ItemPrice = item.GetValue<double>("ItemPrice");
                    dthItem.Warehouse = item.GetValue<string>("WhsCode");

                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((string)w.Name, "ParentItemDocKey", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.ParentItemDocKey = item.GetValue<int>("ParentItemDocKey");

                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((string)w.Name, "ParentWMSLineNum", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.ParentWMSLineNum = item.GetValue<int>("ParentWMSLineNum");

                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((string)w.Name, "OverriteWMSLineNum", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.OverriteWMSLineNum = item.GetValue<string>("OverriteWMSLineNum") == "y" ? true : false;

                    if (item.GetValue<string>("SuActionType") == "MoveSUToDocument" && item.GetValue<string>("WMSLineNum").ToSafeInt() == 0)
                        dthItem.NewLine = true;

                    lines.Add(dthItem);
                }
            }
            // Same string-to-bool rule as elsewhere: only "true" or "false", and null gives false.
            bool closeDocument = Convert.ToBoolean(CloseDocument);


            return WMSApiService.ReallocationPackageAndSU.MovePackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, closeDocument, SOLine);
        }

        /// <summary>
        /// The pick variant of the move action. It maps bin, price and warehouse but none of the
        /// parent or overwrite keys, and it takes no SOLine.
        /// </summary>
        public object MovePackageAndSUPick(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument)
        {
            List<ReallocationPackageAndSUStatementMoveDTH> lines = new List<ReallocationPackageAndSUStatementMoveDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((string)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {

                    ReallocationPackageAndSUStatementMoveDTH dthItem = new ReallocationPackageAndSUStatementMoveDTH();
                    dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                    dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");
                    dthItem.ItemCode = (string)item.Properties.TryGetSafe("BaseSKU") == null ? (string)item.Properties.TryGetSafe("ItemCode") : (string)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    dthItem.BinAbsEntry = item.GetValue<int>("BinAbsEntry");
                    dthItem.ItemPrice = item.GetValue<double>("ItemPrice");
                    dthItem.Warehouse = item.GetValue<string>("WhsCode");
                    lines.Add(dthItem);
                }
            }
            bool closeDocument = Convert.ToBoolean(CloseDocument);

            return WMSApiService.ReallocationPackageAndSU.MovePackageAndSUPick(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, closeDocument);
        }

        /// <summary>
        /// Besides skipping lines with SuActionType, this action also drops lines whose Quantity is
        /// not greater than 0. For example, quantities 5, 0 and -1 send only the first line. The
        /// source bin code, its AbsEntry and isSU are forwarded with the lines.
        /// </summary>
        public object MovePackageAndSUBulk(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string fromBinCode, int fromBinAbsEntry, bool isSU = false)
        {
            List<ReallocationPackageAndSUStatementMoveDTH> lines = new List<ReallocationPackageAndSUStatementMoveDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((string)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase)))
                    && item.GetValue<double>("Quantity") > 0)
                {
                    ReallocationPackageAndSUStatementMoveDTH dthItem = new ReallocationPackageAndSUStatementMoveDTH();
                    dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                    dthItem.LineId = item.GetValue<int>("LineId");
                    dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");
                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "ParentItemDocKey", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.ParentItemDocKey = item.GetValue<int>("ParentItemDocKey");
                    if (((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "OverriteWMSLineNum", System.StringComparison.InvariantCultureIgnoreCase))))
                        dthItem.OverriteWMSLineNum = item.GetValue<string>("OverriteWMSLineNum") == "y" ? true : false;

                    dthItem.ItemCode = (string)item.Properties.TryGetSafe("BaseSKU") == null ? (string)item.Properties.TryGetSafe("ItemCode") : (string)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    dthItem.BinAbsEntry = item.GetValue<int>("BinAbsEntry");
                    dthItem.Warehouse = item.GetValue<string>("WhsCode");
                    dthItem.ItemPrice = item.GetValue<double>("ItemPrice");
                    lines.Add(dthItem);
                }
            }

            return WMSApiService.ReallocationPackageAndSU.MovePackageAndSUBulk(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, fromBinCode, fromBinAbsEntry, isSU);
        }

        /// <summary>
        /// The filter here is the reverse of the other actions: a line is included when it already
        /// has SuActionType or when its Quantity is exactly 0. For example, a line with Quantity 0
        /// and no SuActionType is sent, while one with Quantity 5 and no SuActionType is left out.
        /// close is already a bool, so no string conversion is needed.
        /// </summary>
        public object CloseDocument(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, bool close)
        {
            List<ReallocationPackageAndSUStatementCloseDTH> lines = new List<ReallocationPackageAndSUStatementCloseDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (((List<BusinessProperty>)item.Properties).Exists(w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))
                    || (item.GetValue<double>("Quantity") == 0))
                {
                    ReallocationPackageAndSUStatementCloseDTH dthItem = new ReallocationPackageAndSUStatementCloseDTH();
                    dthItem.LineId = item.GetValue<int>("LineId");
                    dthItem.ReturnType = item.GetValue<string>("ReturnType");
                    dthItem.ToBin = item.GetValue<string>("ToBin");
                    dthItem.ToBinAbsEntry = item.GetValue<int>("ToBinAbsEntry");

                    // Same BaseSKU-over-ItemCode choice as the other builders.
                    dthItem.ItemCode = (String)item.Properties.TryGetSafe("BaseSKU") == null ? (String)item.Properties.TryGetSafe("ItemCode") : (String)item.Properties.TryGetSafe("BaseSKU");
                    dthItem.Quantity = item.GetValue<double>("Quantity");
                    lines.Add(dthItem);
                }
            }

            return WMSApiService.ReallocationPackageAndSU.CloseDocument(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, close);
        }

        /// <summary>
        /// Sends only lines that have no SuActionType and a Quantity greater than 0.
        /// </summary>
        public object AddPackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument)
        {
            List<ReallocationPackageAndSUStatementDTH> lines = new List<ReallocationPackageAndSUStatementDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {
                    if (item.GetValue<double>("Quantity") > 0)
                    {
                        ReallocationPackageAndSUStatementDTH dthItem = new ReallocationPackageAndSUStatementDTH();
                        dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                        dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");
                        dthItem.ItemCode = (String)item.Properties.TryGetSafe("BaseSKU") == null ? (String)item.Properties.TryGetSafe("ItemCode") : (String)item.Properties.TryGetSafe("BaseSKU");
                        dthItem.Quantity = item.GetValue<double>("Quantity");
                        lines.Add(dthItem);
                    }
                }
            }

            // The string flag is converted inline, with the same Convert.ToBoolean rules.
            return WMSApiService.ReallocationPackageAndSU.AddPackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, Convert.ToBoolean(CloseDocument));
        }
        #region EnableSplitSUAsWholePackageUoM
        /// <summary>
        /// Builds exactly the same lines as the previous overload. The only difference is that
        /// EnableSplitSUAsWholePackageUoM is passed to the service.
        /// </summary>
        public object AddPackageAndSU(IHttpActionResult actionContainer, IEnumerable<SubBusinessItemContainer> linesParameters, string id, string CloseDocument, bool EnableSplitSUAsWholePackageUoM)
        {
            List<ReallocationPackageAndSUStatementDTH> lines = new List<ReallocationPackageAndSUStatementDTH>();
            foreach (SubBusinessItemContainer item in linesParameters)
            {
                if (!((List<BusinessProperty>)item.Properties).Exists((w => String.Equals((String)w.Name, "SuActionType", System.StringComparison.CurrentCultureIgnoreCase))))
                {
                    if (item.GetValue<double>("Quantity") > 0)
                    {
                        ReallocationPackageAndSUStatementDTH dthItem = new ReallocationPackageAndSUStatementDTH();
                        dthItem.AbsEntry = item.GetValue<int>("OnHandId");
                        dthItem.WMSLineNum = item.GetValue<int>("WMSLineNum");
                        dthItem.ItemCode = (String)item.Properties.TryGetSafe("BaseSKU") == null ? (String)item.Properties.TryGetSafe("ItemCode") : (String)item.Properties.TryGetSafe("BaseSKU");
                        dthItem.Quantity = item.GetValue<double>("Quantity");
                        lines.Add(dthItem);
                    }
                }
            }

            return WMSApiService.ReallocationPackageAndSU.AddPackageAndSU(((Base.Models.ActionContainer)actionContainer).ToDTH(), id, lines, Convert.ToBoolean(CloseDocument), EnableSplitSUAsWholePackageUoM);
        }
        #endregion

        #endregion Public members

        #region Private members
        /// <summary>
        /// Mutates every line of every sub-container in place. It adds missing properties, rewrites
        /// DisplayQty, may adjust Quantity or RelQtty, and may fill SysNumber. The read actions
        /// above call it before returning, so clients see a uniform property set on each line.
        /// </summary>
        private void PropagateHighlightProperty(BusinessItem container)
        {
            foreach (SubBusinessItem subBusinessContainer in container.SubBusinessContainers)
            {
                foreach (SubBusinessItemContainer itm in subBusinessContainer._Items)
                {
                    // The Highlighted and WMSLineNum checks use exact-case names, unlike the
                    // case-insensitive checks further down.
                    if (!((List<BusinessProperty>)itm.Properties).Exists(prp => prp.Name.Equals("Highlighted")))
                    {
                        ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "Highlighted", Value = true });
                    }

                    // WMSLineNum falls back to LineId. For example, a line with LineId 4 and no
                    // WMSLineNum gets WMSLineNum 4.
                    if (!((List<BusinessProperty>)itm.Properties).Exists(prp => prp.Name.Equals("WMSLineNum")))
                    {
                        ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });
                    }
                    // DisplayQty is always overwritten with picked/total, where total is PickQtty
                    // plus RelQtty. With PickQtty 2 and RelQtty 3 it becomes "2/5".
                    itm.Properties["DisplayQty"] = string.Format("{0}/{1}", itm["PickQtty"], (itm["PickQtty"] + itm["RelQtty"]));
                    // Only lines whose InDb value equals the boolean true are adjusted. A string
                    // "true" does not match.
                    if (((List<BusinessProperty>)itm.Properties).Exists(prp => prp.Name.Equals("InDb") && Equals(prp.Value, true)))
                    {
                        // A zero Quantity takes a non-zero QuantityInSu. For example, Quantity 0
                        // and QuantityInSu 4 gives Quantity 4.
                        if (((List<BusinessProperty>)itm.Properties).Exists(q => q.Name.EqualsICIC("QuantityInSu")) && itm.GetValue<double>("Quantity") == 0 && itm.GetValue<double>("QuantityInSu") != 0)
                        {
                            itm["Quantity"] = itm.GetValue<double>("QuantityInSu");
                        }
                        else if (itm.GetValue<double>("Quantity") == 0 && ((List<BusinessProperty>)itm.Properties).Exists(w => w.Name.EqualsICIC("RelQtty") && itm.GetValue<double>("RelQtty") == 0))
                        {
                            // Otherwise, when Quantity is 0 and RelQtty exists and is 0, RelQtty
                            // takes PickQtty. DisplayQty was already computed above and is not
                            // recomputed.
                            itm["RelQtty"] = itm.GetValue<double>("PickQtty");

                        }
                    }

                    // Null placeholders are added for SUCode, ChangeBatch and EnableAreaCodeLine
                    // when they are missing, so every line exposes these keys.
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("SUCode")) == false) ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "SUCode", Value = null });

                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.Equals("ChangeBatch", StringComparison.CurrentCultureIgnoreCase)) == false) ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "ChangeBatch", Value = null });

                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("EnableAreaCodeLine")) == false) ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "EnableAreaCodeLine", Value = null });

                    subBusinessContainer.Properties.Add(new BusinessProperty() { Name = "EnableAreaCodeLine", Value = false });
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("AbsEntry")) == false) ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "AbsEntry", Value = null });

                    // Adding SysNumber here guarantees that the First call at the end of the loop
                    // finds the property.
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("SysNumber")) == false) ((List<BusinessProperty>)itm.Properties).Add(new BusinessProperty() { Name = "SysNumber", Value = null });

                    // Removes the first AbsEntry property from the line, including a placeholder
                    // added just above. The reallocation overload above reads AbsEntry only when
                    // it exists, so it leaves OnHandId unset for such lines.
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("AbsEntry"))) ((List<BusinessProperty>)itm.Properties).Remove(((List<BusinessProperty>)itm.Properties).First(q => q.Name.EqualsICIC("AbsEntry")));

                    // SysNumber is filled only for lines that have Pkl2LinNum and SuActionType and
                    // whose SysNumber is still null. For example, Pkl2LinNum 7 gives SysNumber 7.
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("Pkl2LinNum")) == false)
                        continue;
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("SuActionType")) == false)
                        continue;
                    if (((List<BusinessProperty>)itm.Properties).Exists(k => k.Name.EqualsICIC("SysNumber") && k.Value != null) == true)
                        continue;

                    ((List<BusinessProperty>)itm.Properties).First(q => q.Name.EqualsICIC("SysNumber")).Value = itm.Properties.GetValue<int>("Pkl2LinNum");
                }
            }
        }
        #endregion Private members
    }
}
