/*
 * Copies bin locations from storage-unit actions onto the lines of a delivery-note business
 * object. Update loads every license plate and the storage-unit actions recorded for the
 * delivery's document. It walks the actions in order, pairing each with the line whose WMSLineNum
 * equals a running counter. Actions carrying a batch or serial number go through
 * TryFindBySerialOrBatch once per entry of the line's QMSerialBatchNums. Other actions take the
 * bin from the plate's item that has no batch or serial, or else use the action's own BinAbs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Filters;
using SAPbobsCOM;
using CylaLia.WMS.API.Extensions;
using CylaLia.WebAPI.Tools.BusinessObjectServices;
using CylaLia.WebAPI.Model.BO.SubBO;
using CylaLia.WebAPI.Model.Exceptions;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class DeliveryUpdater : BusinessObjectUpdater
    {
        public override string UpdaterName => "DeliveryUpdater";

        /// <summary>
        /// Returns true only when the action's plate holds at least one matching sub-item whose
        /// LineId equals lineParent's LineId. Returns false when no plate has the action's SUCode.
        /// </summary>
        private bool TryFindBySerialOrBatch(BOServices boService, List<LicensePlate> licensePlates, StorageUnitAction suactionLine, SubBusinessItemContainer lineParent, string batchOrSerial)
        {

            var LP = licensePlates.Find(k => k["SUCode"] == suactionLine.SUCode);

            if (LP != null)
            {

                var itemInSU = LP.GetSubItems(
                        boService,
                        x => x.GetValue<string>("ItemCode").ToString() == suactionLine.ItemCode,
                        x =>
                        {
                            bool batchOrSerialEqualsToDistNumberInSU;

                            // An empty batchOrSerial accepts every sub-item whatever its
                            // DistNumber. A non-empty one must equal a non-empty DistNumber
                            // exactly.
                            if (string.IsNullOrEmpty(batchOrSerial))
                                batchOrSerialEqualsToDistNumberInSU = string.IsNullOrEmpty(batchOrSerial);
                            else
                            {
                                batchOrSerialEqualsToDistNumberInSU = !string.IsNullOrEmpty(x.GetValue<string>("DistNumber")) && x.GetValue<string>("DistNumber") == batchOrSerial;
                            }
                            return batchOrSerialEqualsToDistNumberInSU && x.GetValue<string>("ItemCode").ToString() == suactionLine.ItemCode;
                        }
                    );
                // BatchNumbers is replaced only when something matched, so an empty result leaves
                // the line's earlier value in place.
                if (itemInSU.Count() > 0)
                    lineParent["BatchNumbers"] = itemInSU;

                // This filtered list serves only as the gate. The loop below still visits every
                // matching sub-item, not just those sharing the LineId.
                var Items = itemInSU.Where(x => x.GetValue<int>("LineId") == lineParent.GetValue<int>("LineId")).ToList();
                if (Items.Count > 0)
                {
                    Boolean found = false;
                    itemInSU.Each(itemInSUSub =>
                    {
                        // Within each sub-item, the following sub-line with the parent's
                        // WMSLineNum receives that sub-item's bin. Sub-items without such a
                        // sub-line are passed over.
                        var subLineParent = itemInSUSub.FollowingSubs.Find(x => x["WMSLineNum"] == lineParent["WMSLineNum"]);
                        if (subLineParent != null)
                        {
                            subLineParent["BinAbsEntry"] = itemInSUSub["BinAbs"];
                        }
                        found = true;
                    });

                    return found;
                };
            }

            return false;
        }

 
        public override void Update(Func<BOServices> boServiceFactory, object before, BusinessObject businessObject)
        {
            // Objects of any other type are left untouched.
            if (businessObject.Header.ObjectCode == BoObjectTypes.oDeliveryNotes.ToString())
            {
                IDeliveryNotes boBefore = (IDeliveryNotes)before;
                Documents doc = boBefore.GetDocument();

                BOServices boService = boServiceFactory.Invoke();

                // The empty filter loads all plates once, and the loop searches this list by
                // SUCode for each action.
                List<LicensePlate> licensePlates = boService.SearchLicensePlates(new LicensePlateFilter());
                List<StorageUnitAction> storageUnitActions = boService.SearchStorageUnitActions(new StorageUnitActionFilter() { DocEntry = doc.DocEntry, ObjectType = doc.DocObjectCode.ToString() });

                short lineCounter = 0;
                foreach (StorageUnitAction suactionLine in storageUnitActions)
                {
                    // Storage-unit actions are matched to delivery lines by position: the counter
                    // must equal some line's WMSLineNum, otherwise the whole update stops with
                    // CannotUpdateObjectException. The counter advances for every action.
                    var lineParent = businessObject.Lines.LastOrDefault(x => x["WMSLineNum"] == lineCounter);
                    if (lineParent == null)
                        throw new CannotUpdateObjectException("Internal assignement Error, skipping ");

                    // Actions with no bin (BinAbs 0) have nothing to copy; their line is passed
                    // over.
                    if (suactionLine.BinAbs == 0)
                    {
                        lineCounter++;
                        continue;
                    }

                    if (!string.IsNullOrEmpty(suactionLine.DistNumber))
                    {
                        // For a QMSerialBatchNums of "B1,B2" the method is tried with "B1" and
                        // then "B2". Each successful call overwrites BatchNumbers and bins from
                        // the previous one.
                        foreach (var serialOrBatch in lineParent.GetValue<string>("QMSerialBatchNums").Trim().Split(','))
                            if (TryFindBySerialOrBatch(boService, licensePlates, suactionLine, lineParent, serialOrBatch))
                                continue;
                    }
                    else
                    {
                        var LP = licensePlates.Find(k => k["SUCode"] == suactionLine.SUCode);

                        if (LP != null)
                        {
                            // Only sub-items of the action's item that have an empty DistNumber
                            // count here.
                            var item =
                                LP.GetSubItems(boService, x => x.GetValue<string>("ItemCode").ToString() == suactionLine.ItemCode,
                                    x => x.GetValue<string>("DistNumber") == "")
                                    .Where(x => x.GetValue<string>("ItemCode") == suactionLine.ItemCode)
                                    .ToList();

                            if (item.Any())
                            {
                                // Every line sharing lineParent's LineId takes the BinAbs of the
                                // plate item with the same LineId. The action's BinAbs is used
                                // when the two compare equal.
                                businessObject.Lines.Where(k => k.GetValue<int>("LineId") == lineParent.GetValue<int>("LineId")).Each(subline =>
                                {
                                    subline["BinAbsEntry"] = item.Find(x => x.GetValue<int>("LineId") == subline.GetValue<int>("LineId"))["BinAbs"].ToString() == suactionLine.BinAbs ? suactionLine.BinAbs : item.Find(x => x.GetValue<int>("LineId") == subline.GetValue<int>("LineId"))["BinAbs"];

                                });
                                // The counter advances here because the continue skips the
                                // increment at the end of the loop.
                                lineCounter++;
                                continue;
                            }
                        }

                        // This is the fallback when the plate is missing or has no unbatched item.
                        // The same WMSLineNum lookup as lineParent takes the action's own BinAbs.
                        var subLineParent = businessObject.Lines.LastOrDefault(x => x["WMSLineNum"] == lineCounter);

                        if (subLineParent != null)
                        {
                            subLineParent["BinAbsEntry"] = suactionLine.BinAbs;
                        }
                    }
                    // The counter advances on the batch path and on the fallback path alike,
                    // keeping actions and lines in step.
                    lineCounter++;
                }

            }
        }

    }
}
