/*
 * Pack-document endpoints of the pick-and-pack controller: most of them read values from the
 * posted business item, check them, and pass a command built with the session user to
 * Consts.JSONService.Execute under an alias name. Creating LVL2 deltas uses the pick-based command
 * when the session document validates with pick results, and the bin-based command otherwise.
 * Closing a LVL2 SU walks the item rows of its single child SU, converts their quantities and
 * checks location reasons and quantity limits against pick list lines that share the parent's
 * DistNumber. It then runs _CompleteQuantityInPackRow and _OverdrawPickList in that order, which
 * cap each row quantity and spread it over those lines. Before the close command runs, an SU code
 * that is already in work or closed gets a new ten-digit numeric tail.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using CylaLia.Base;



using CylaLia.Tools.Extensions;
using CylaLia.Tools.Translations;

using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;

using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;

using CylaLia.WMS.API;
using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Services.PickAndPack;

using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        #region Pack LVL2
        /// <summary>
        /// parent must be a LicensePlate or the cast throws. The inner SU count and the WMS line
        /// both go through int.Parse on ToString, so a missing or non-numeric value throws before
        /// any check runs, and a count of zero or less raises the s0010144 system message. The
        /// document type and entry are read from the master object info at that line.
        /// </summary>
        [WMSApiAction(Name = "CreatePackingLVL2Deltas", Description = "Creating packing LVL2 deltas (without creating SUs)", WMSModules = "PICK", ErrorTitle = "Pack Document - Creating packing LVL2 deltas")]
        public BusinessItem CreatePackingLVL2Deltas(BusinessItem parent)
        {
            var suToAdd = (LicensePlate)parent;
            var innerSUCount = int.Parse(suToAdd[Consts.ContainerKeyParamName].ToString());
            if (innerSUCount <= 0)
                throw new WMSAPI.Model.WMSAPIException(Consts.LanguageManager.GetSystemMessage("s0010144", Consts.ErrorMessageClassName));
            var wmsLineNum = int.Parse(suToAdd[Consts.LineParamName].ToString());

            var documentType = (DocEnum)Enum.Parse(typeof(DocEnum), MasterBasedObjectInfo.GetSingleObjectInfo("DOCUMENT TYPE", null).GetItemValueInLine(wmsLineNum).ToString());
            var docuemntEntry = int.Parse(MasterBasedObjectInfo.GetSingleObjectInfo("ENTRY", null).GetItemValueInLine(wmsLineNum).ToString());

            // The pick-based path is taken only when validation is non-empty, valid and carries no
            // exception, and it must then find a pick result. In every other case control falls
            // through to the bin-based command below.
            IValidateSessionDocument validateForSessionResult = PickAndPackService.ValidateForSession(docuemntEntry, documentType, GetSessionUser());
            if (!validateForSessionResult.IsEmpty() && validateForSessionResult.IsValid && validateForSessionResult.GetException() == null)
            {
                List<CreatePickResult> pickResults = validateForSessionResult.GetCreatePickResults();
                if (pickResults.Count > 0)
                {
                    // Only the first pick result is used: its packing and picking references and
                    // its items feed the command, together with the inner SU count.
                    CreatePickResult pickResult = pickResults[0];
                    return Consts.JSONService.Execute(this,
                            new CreatePackingLvl2DeltasFromPickCommand(GetSessionUser(),
                                pickResult.PackingRefID,
                                pickResult.PickingRefID,
                                pickResult.Items,
                                innerSUCount
                            ),
                            CreatePackingLVL2DeltasFromPickAlias
                            );

                }
                throw new Exception("No Pick List Found!");
            }

            // The packing bin passed here is read from the listable content at the same WMS line
            // that supplied the document type and entry.
            return Consts.JSONService.Execute(this,
                new CreatePackingLvl2DeltasCommand(GetSessionUser(),
                    docuemntEntry,
                    innerSUCount,
                    MasterBasedObjectTools.GetListableObjectContent(MasterBasedObjectInfo.GetSingleObjectInfo("PACKING BIN", null), wmsLineNum).Value,
                    documentType
                ),
                CreatePackingLVL2DeltasAlias
                );
        }



        #endregion
        /// <summary>
        /// Both prepare endpoints share CreateSingleSUWithDeltaBinCreate; this one passes the
        /// posted SU itself.
        /// </summary>
        [WMSApiAction(Name = "PrepareBinForPackDocument", Description = "Creates a new SU in bin location in warehouse", WMSModules = "PICK,REC", ErrorTitle = "Pack Document - Error preparing SU in bin")]
        public BusinessItem PrepareBinForPackDocument(BusinessItem suToAdd)
        {
            return CreateSingleSUWithDeltaBinCreate(suToAdd);
        }

        /// <summary>
        /// Only the first child of parent is passed on, so parent needs at least one child object
        /// or the index fails.
        /// </summary>
        [WMSApiAction(Name = "PrepareSUInBinForPackDocument", Description = "Creates a sub su in su in bin location in warehouse", WMSModules = "PICK,REC", ErrorTitle = "Pack Document - Error preparing SU in a SU in bin")]
        public BusinessItem PrepareSUInBinForPackDocument(BusinessItem parent)
        {
            return CreateSingleSUWithDeltaBinCreate(parent.ChildObjects[0]);
        }

        /// <summary>
        /// Looks up the SU the current user is recording for a packing document, keyed by the
        /// session user and GetUseID.
        /// </summary>
        [WMSApiAction(Name = "GetSUForUserRecordingPD", Description = "", WMSModules = "REC,PICK,SAP,ADM,MRP,QC")]
        public object GetSUForUserRecordingPackDocument()
        {
            return Consts.JSONService.Execute(this,
                    new GetSUForUserIDScanCommand(GetSessionUser(),
                        DocEnum.Packing_Document,
                        GetUseID()),
                    "GetSUForUserRecordingPackDocumentAlias");
        }

        #region Pack Document SU Closing Methods
        /// <summary>
        /// A DistNumber is resolved here only as a requirement. A LicensePlate gives its header
        /// value or, lacking one, its own Code, and another listable parent with children gives the
        /// value read from its child objects. An empty or whitespace result throws. The value is
        /// not passed on, because the command is built only from the session user and GetUseID.
        /// </summary>
        [WMSApiAction(Name = "CloseLVL1SUForPackDocument", Description = "SU must be an existing SU of LVL0.", WMSModules = "PICK", ErrorTitle = "Pack Document - Closing SU LVL1")]
        public BusinessItem CloseLVL1SUForPackDocument(BusinessItem parent)
        {
            var distNumber = String.Empty;
            if (parent is LicensePlate)
            {
                var parentSu = (LicensePlate)parent;
                if (parentSu.Header.ContainsKey(Constants.Parameters.DistNumber))
                    distNumber = (string)parentSu[Constants.Parameters.DistNumber];
                else
                    distNumber = parentSu.Code;
            }
            else if (parent is IListable && parent.ChildObjects.Count > 0)
                distNumber = Consts.JSONService.GetValueFromChildObject(parent, Constants.Parameters.DistNumber, Constants.Parameters.DistNumber);

            if (String.IsNullOrWhiteSpace(distNumber))
            {
                throw new Exception("Cannot find DistNumber in references");
            }

            // The working pack is filled from parent before the command runs, since the command
            // itself receives no part of parent.
            Tools.ControllerTools.WMSTools.FillParentSuLicPlateInWorkingPack(GetSessionUser(), parent);
            return Consts.JSONService.Execute(this,
                    new CloseLVL1SUForPackDocumentCommand(this.GetSessionUser(),
                        GetUseID()),
                    "CloseLVL1SUForPackDocumentAlias");
        }

        /// <summary>
        /// Requires a LicensePlate parent with a DistNumber header and exactly one LicensePlate
        /// child. That child must also have a DistNumber and hold child objects or rows. Any other
        /// shape throws before pick data is read.
        /// </summary>
        [WMSApiAction(Name = "CloseLVL2SUForPackDocument", Description = "parent is lvl 1 su, suToAdd is su with items", WMSModules = "PICK", ErrorTitle = "Pack Document - Closing SU LVL2")]
        public BusinessItem CloseLVL2SUForPackDocument(BusinessItem parent)
        {
            if (parent == null ||
                !(parent is LicensePlate) ||
                !((LicensePlate)parent).Header.ContainsKey(Constants.Parameters.DistNumber) ||
                !(parent.ChildObjects.Count == 1) ||
                !(parent.ChildObjects[0] is LicensePlate) ||
                (!(parent.ChildObjects[0] as LicensePlate).Header.ContainsKey(Constants.Parameters.DistNumber)) ||
                (!(parent.ChildObjects[0] as LicensePlate).ChildObjects.Any() && (!((LicensePlate)parent.ChildObjects[0]).Rows.Any()))
                )
            {
                throw new Exception("Cannot find DistNumber in references, or Sales Order/ProcessOrder in references");
            }

            var parentSu = (LicensePlate)parent;
            var suToAdd = (LicensePlate)parent.ChildObjects[0];

            var distNumber = (string)parentSu[Constants.Parameters.DistNumber];

            var criteria = new Func<SubBusinessItemContainer, bool>(prp => prp["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
            var pickListLinesInfo = GetPickListLinesInfo();
            if (pickListLinesInfo.Count == 0)
                throw new Exception("Cannot get Pick List Lines Info, check /api/WMS/GetPickListLinesInfo");

            // ToList makes a separate list, so entries added to pickListLinesInfo below do not
            // appear here, and entries the helpers add here do not appear there.
            var filteredPickListLinesInfo = pickListLinesInfo.Where(criteria).ToList();
            foreach (var row in suToAdd.ChildObjects)
            {
                // Only rows whose ObjectCode marks them as items are checked and distributed;
                // other child objects are skipped.
                if (row.ObjectCode != Constants.BusinessObjects.Items)
                    continue;

                bool isItemWeitghed = false;
                var weight = PickAndPackRowHelper.GetWeight(row, out isItemWeitghed);
                bool checkLocationReason;
                UnitsOfMeasurementService unitsOfMeasurementService = UserSessionInstances.GetService<UnitsOfMeasurementService>(this.GetSessionUser());

                // Catch-weight items keep their quantity. All other items are converted from their
                // unit of measure to the base amount using the sales UoM setting, so the reason
                // check and the limits below see the converted figure.
                if (!Tools.Extensions.ItemsExtensions.IsCatchWeightItem(Connection.BaseServerDi, row.ItemCode))
                    row.Quantity = unitsOfMeasurementService.ConvertAmountToBaseAmount(row.ItemCode, unitsOfMeasurementService.GetSalesUoMBaseDocConfigValue(Connection.BaseCompany, Connection.Connection.Metadata), row.UnitOfMeasure, row.Quantity);
                // When a reason is required, a missing reason or one whose AbsoluteEntry is zero
                // or less raises the wrong-location-transfer-reason exception.
                checkLocationReason = WMSTools.IsReasonRequiredForPackDocument((int)row.WMSLineNum, DocEnum.Packing_Document, row.Quantity, unitsOfMeasurementService);
                if (checkLocationReason)
                {
                    if (row.LocationTransferReason == null)
                    {
                        Tools.ControllerTools.WMSTools.RaiseWrongLocationTransferReasonException(row);
                    }
                    else if (row.LocationTransferReason != null && row.LocationTransferReason.AbsoluteEntry <= 0)
                    {
                        Tools.ControllerTools.WMSTools.RaiseWrongLocationTransferReasonException(row);
                    }
                }
                // With no matching line, the whole row quantity is the limit and a new delta line
                // is added to the unfiltered list. Otherwise the limit is the open quantity,
                // summed deltas minus summed picks: deltas 10 and 5 with picks 4 and 0 give 11.
                var pickLines = filteredPickListLinesInfo.Where(z => z.GetValue<int>("WMSLineNum") == (int)row.WMSLineNum);
                decimal MaxPossibleQuantity = 0;
                if (pickLines == null || !pickLines.Any())
                {
                    MaxPossibleQuantity = row.Quantity;
                    var pickDelta = new CylaLia.WebAPI.Tools.PickLineInfo();
                    pickDelta.SetValue("ItemCode", row.ItemCode);
                    pickDelta.SetValue("DistNumber", distNumber);
                    pickDelta.SetValue("WMSLineNum", (int)row.WMSLineNum);
                    pickDelta.SetValue("UnitOfMeasure", row.UnitOfMeasure);
                    pickDelta.SetValue("DeltaQuantity", row.Quantity);
                    pickDelta.SetValue("PickQuantity", 0);

                    pickListLinesInfo.Add(pickDelta);
                }
                else
                {
                    MaxPossibleQuantity = pickLines.Sum(z => z.GetValue<decimal>("DeltaQuantity")) - pickLines.Sum(z => z.GetValue<decimal>("PickQuantity"));
                }

                // When IsBelowMinToCompare returns true for the limit and the row quantity, the
                // s0010997 message is thrown, formatted with both figures.
                bool answer = unitsOfMeasurementService.IsBelowMinToCompare(MaxPossibleQuantity, row.Quantity);
                if (answer)
                    throw new Exception(string.Format(Core.TranslationService.Translate("s0010997", Constants.SystemMessageClassName), MaxPossibleQuantity, row.Quantity));

                // Order matters: the quantity may first be capped at the open quantity, and the
                // possibly capped value is then spread over the pick lines.
                _CompleteQuantityInPackRow(row, filteredPickListLinesInfo);
                _OverdrawPickList(row, filteredPickListLinesInfo);
            }

            // check if su exists if not rechange code name
            var suInVision = WMSTools.GetSUByCode(GetSessionUser(), suToAdd.Code);

            // chosen su is already closed or is visible in another work
            if (suInVision != null && (suInVision.InWorking == "Y" || suInVision.Closed == "Y"))
            {
                // startRange is the code length minus ten, so the last ten characters form the
                // tail; a code shorter than ten characters makes Substring throw
                // ArgumentOutOfRangeException.
                int startRange = suInVision.Code.Substring(0, suInVision.Code.Length - 10).Length;
                string numericCode = string.Empty;
                // Non-digit characters in the tail are dropped, so a tail of A000000105 yields
                // 000000105, which then trims and counts on to 106.
                foreach (var chr in suInVision.Code.ToCharArray(startRange, suInVision.Code.Length - startRange))
                {
                    if (Char.IsDigit(chr))
                        numericCode += chr;
                }
                numericCode = numericCode.TrimStart('0');
                // A tail with no digits, or with only zeros, trims to an empty string and becomes
                // 1. Otherwise the number is raised by one and padded back to ten digits, so 42
                // becomes "0000000043".
                int suID = numericCode.Equals(string.Empty) ? 1 : int.Parse(numericCode) + 1;
                // The new tail replaces the last ten characters of suToAdd.Code. A digit run
                // beyond the int range makes int.Parse throw OverflowException.
                suToAdd.Code = suToAdd.Code.Substring(0, suToAdd.Code.Length - 10) + suID.ToString("D10");
            }
            return Consts.JSONService.Execute(this,
                    new CloseLVL2SUForPackDocumentCommand(this.GetSessionUser(),
                        GetUseID()),
                    "CloseLVL2SUForPackDocumentAlias");
        }

        /// <summary>
        /// Runs after the caller's checks and repeats the reason check. If no line in the filtered
        /// list matches the row's WMS line, it adds a delta line. Otherwise it caps the row
        /// quantity at the open quantity, so 12 against deltas 10 and 5 with picks 4 and 0 becomes
        /// 11.
        /// </summary>
        private void _CompleteQuantityInPackRow(BusinessItem row,
                                                List<CylaLia.WebAPI.Tools.PickLineInfo> filteredPickListLinesInfo)
        {
            var wmsLinenum = (int)row.WMSLineNum;
            // The DistNumber of any new delta line comes from the row itself, not from the parent
            // SU used to filter the list.
            var distNumber = row.GetValue<string>("DistNumber");
            var quantity = Convert.ToDecimal(row["Quantity"]);
            var itemCode = row.ItemCode;
            UnitsOfMeasurementService unitsOfMeasurementService = UserSessionInstances.GetService<UnitsOfMeasurementService>(this.GetSessionUser());
            bool checkLocationReason;
            // The caller has already converted row.Quantity to the base unit.

            var response = WMSTools.IsReasonRequiredForPackDocument(wmsLinenum, DocEnum.Packing_Document, row.Quantity, unitsOfMeasurementService);

            if (response)
            {
                if (row.LocationTransferReason == null)
                {
                    Tools.ControllerTools.WMSTools.RaiseWrongLocationTransferReasonException(row);
                }
                else if (row.LocationTransferReason != null && row.LocationTransferReason.AbsoluteEntry <= 0)
                {
                    Tools.ControllerTools.WMSTools.RaiseWrongLocationTransferReasonException(row);
                }
            }

            // A new delta line holds the full row quantity with nothing picked, so
            // _OverdrawPickList finds it next and fills it.
            var pickLines = filteredPickListLinesInfo.Where(z => z.GetValue<int>("WMSLineNum") == wmsLinenum);
            if (pickLines == null || pickLines.Count() == 0)
            {
                var pickDelta = new CylaLia.WebAPI.Tools.PickLineInfo();
                pickDelta.SetValue("ItemCode", row.ItemCode);
                pickDelta.SetValue("DistNumber", distNumber);
                pickDelta.SetValue("WMSLineNum", wmsLinenum);
                pickDelta.SetValue("UnitOfMeasure", row.UnitOfMeasure);
                pickDelta.SetValue("DeltaQuantity", row.Quantity);
                pickDelta.SetValue("PickQuantity", 0);

                filteredPickListLinesInfo.Add(pickDelta);
            }
            else
            {
                var maxPossibleQuantity = pickLines.Sum(z => z.GetValue<decimal>("DeltaQuantity")) - pickLines.Sum(z => z.GetValue<decimal>("PickQuantity"));
                
                bool answer = unitsOfMeasurementService.IsBelowMinToCompare(maxPossibleQuantity, quantity);
                if (answer)
                    Core.TranslationService.Translate("s0010997", Constants.SystemMessageClassName);

                if (quantity > maxPossibleQuantity)
                {
                    row["Quantity"] = maxPossibleQuantity;
                }
            }
        }

        /// <summary>
        /// Spreads the row quantity over the pick lines for its WMS line and records it as picked,
        /// then adds any excess to a DeltaQuantity. pickLines is deferred, so every Count and
        /// ElementAt call reruns the filter over the current list.
        /// </summary>
        private static void _OverdrawPickList(BusinessItem row, List<CylaLia.WebAPI.Tools.PickLineInfo> filteredPickListLinesInfo)
        {
            var wmsLinenum = (int)row.WMSLineNum;
            var distNumber = row.GetValue<string>("DistNumber");
            var quantity = Convert.ToDecimal(row["Quantity"]);
            var itemCode = row.ItemCode;

            var pickLines = filteredPickListLinesInfo.Where(z => z.GetValue<int>("WMSLineNum") == wmsLinenum);
            decimal deltaBasis = 0;
            // With no matching line, a delta line holding the whole quantity is added and counted
            // as the basis, which leaves no difference to add later.
            if (pickLines == null || pickLines.Count() == 0)
            {
                var pickDelta = new CylaLia.WebAPI.Tools.PickLineInfo();
                pickDelta.SetValue("ItemCode", row.ItemCode);
                pickDelta.SetValue("DistNumber", distNumber);
                pickDelta.SetValue("WMSLineNum", wmsLinenum);
                pickDelta.SetValue("UnitOfMeasure", row.UnitOfMeasure);
                pickDelta.SetValue("DeltaQuantity", quantity);
                pickDelta.SetValue("PickQuantity", 0);

                filteredPickListLinesInfo.Add(pickDelta);

                deltaBasis = quantity;
            }
            else
            {
                // paddingPart is the part of the quantity not yet recorded as picked on these
                // lines. Each line in turn is filled up to its DeltaQuantity until paddingPart
                // runs out. For example, a quantity of 12 over lines with deltas 5 and 4 and no
                // picks fills both lines and leaves 3.
                var paddingPart = quantity - pickLines.Sum(z => z.GetValue<decimal>("PickQuantity"));
                for (int i = 0; i < pickLines.Count(); i++)
                {
                    var pickLine = pickLines.ElementAt(i);

                    var value = pickLine.GetValue<decimal>("DeltaQuantity") - pickLine.GetValue<decimal>("PickQuantity");

                    if (paddingPart >= value)
                    {
                        pickLine.SetValue("PickQuantity", pickLine.GetValue<decimal>("DeltaQuantity"));
                        paddingPart -= value;
                        deltaBasis += value;
                    }
                    else
                    {
                        // A line that cannot be filled completely takes the rest and stops the
                        // walk, so later lines keep their current picks.
                        pickLine.SetValue("PickQuantity", paddingPart + pickLine.GetValue<decimal>("PickQuantity"));
                        deltaBasis += paddingPart;
                        paddingPart = 0;

                        break;
                    }

                }
            }

            // Whatever the lines could not absorb is added to the DeltaQuantity of the first
            // matching line. In the example above, the first line's delta grows from 5 to 8 while
            // its pick stays at 5.
            var deltaQuantityDiff = quantity - deltaBasis;

            if (deltaQuantityDiff > 0)
            {
                if (pickLines == null || pickLines.Count() == 0)
                {
                    var firstDelta = filteredPickListLinesInfo.First();
                    firstDelta.SetValue("DeltaQuantity", Convert.ToDecimal(firstDelta["DeltaQuantity"]) + deltaQuantityDiff);
                }
                else
                {
                    var pickDelta = pickLines.FirstOrDefault();
                    pickDelta.SetValue("DeltaQuantity", Convert.ToDecimal(pickDelta["DeltaQuantity"]) + deltaQuantityDiff);
                }
            }
        }
        #endregion
    }
}
