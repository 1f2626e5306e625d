/*
 * Builds delivery data for pick and pack from storage units and picked lines. The packing-slip
 * helper walks the license plates reachable from one storage unit and adds a header of type "SU"
 * for each plate that is not marked to add only items. The add-line handler checks the incoming
 * line, copies its flags and managing method onto the item header, and works out requested and
 * released quantities. It then hands those quantities to AddSubLine, split across picked
 * catch-weight boxes when that applies. The item header is shared state: values the handler writes
 * early, such as PickQtty, are read again further down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.SU;
using CylaLia.Connection;
using CylaLia.Core.DI;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.PackingSlip;
using CylaLia.WMS.API.Tools;
using Newtonsoft.Json;
using NLog;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using CWDoc = CylaLia.BaseLayer.DI.Documents;
using WMSConnection = CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        #region Delivery Helpers

        internal partial class Delivery
        {
            private Logger _logger = LogManager.GetLogger("WMS");

            private static void GatherPackingSlipHeadersData(WMSConnection conn, CWDoc doc, LicensePlate su, PackingSlip packingSlipData)
            {
                // The storage unit is wrapped in a fresh business item so the plate iteration
                // helper can start from it.
                BusinessItem businessItemForSU = new BusinessItem();
                businessItemForSU.LicensePlates.Add(su);
                List<LicensePlate> allSu = null;
                var packageType = "SU";

                // The lambda returns false for each plate it sees. ToList enumerates whatever
                // sequence the helper returns, and that list is then discarded.
                IterateActionOverItemsLicencePlates(businessItemForSU, allSu, stu =>
                {
                    string suCode = stu.GetValue<string>("SUCode");
                    int suId = conn.GetSUDocEntry(suCode);
                    string suParent = stu.GetValue<string>("Parent");
                    // Plates whose ActionAtTransactionEnd is "AddOnlyItems" get no header. Plates
                    // without that header key always get one.
                    if (!(stu.Header.Exists(k => k.Name.EqualsICIC("ActionAtTransactionEnd")) && stu["ActionAtTransactionEnd"] == "AddOnlyItems"))
                    {
                        PackingSlipHeader packingSlipHeader = new PackingSlipHeader();
                        // The header number is the document entry that the connection resolves
                        // from the SU code.
                        packingSlipHeader.Number = suId;
                        packingSlipHeader.Type = packageType;
                        packingSlipHeader.U_CTSUCode = suCode;
                        packingSlipHeader.U_CTSUParent = suParent;
                        packingSlipData.Headers.Add(packingSlipHeader);
                    }
                    return false;
                }).ToList();
            }

            #endregion

            #region EventsHandler

            internal void AddLineEventHandler(WMSConnection conn, CWDoc doc, SimpleBusinessItem itm, SubBusinessItemContainer line)
            {
                bool copyPickedItemsFromPickList = true;
                bool catchWeight = false;
                var manageType = "B";
                int pickAbsEntry = 0;
                int pickLineNum = 0;
                string manageMethod = "";

                // For lines selected by SU and not picked from an SU, with a managing method other
                // than "D", the picked quantity must match the line quantity within 0.00001.
                // Otherwise the whole add is rejected.
                if (!line.GetValue<bool?>("PickedFromSU", false).GetValueOrDefault() && line["SelectionType"] == "SU" && line.Properties.Exists(x => x.Name.EqualsICIC("MngMethod")) && line.GetValue<string>("MngMethod") != "D")
                {
                    if (Math.Abs(line.GetValue<decimal>("PickQtty") - line.GetValue<decimal>("Quantity")) > 0.00001m)
                    {
                        throw new Exception("'PickQtty'<>'Quantity'");
                    }
                }

                // A catch-weight line overwrites the item's PickQtty with its Quantity, so the
                // requested quantity read further down comes from Quantity.
                if (line.GetValue<string>("SelectionType") == "Catch Weight" || line.GetValue<string>("ItemMode") == "CW")
                {
                    itm.Header["IsCatchWeight"] = true;
                    catchWeight = true;
                    var itemQuantity = itm.GetValue<double>("Quantity");
                    itm.Header.SetValue("PickQtty", itemQuantity);
                }

                if (line.Properties.Exists(k => k.Name.EqualsICIC("MngMethod")))
                {
                    manageMethod = line.GetValue<string>("MngMethod");
                    itm.Header.SetValue("ManageMethod", manageMethod);
                }
                // Method "D" is matched case-insensitively here. It ends the handler after one sub
                // line with factor 1: zero in the first quantity and the item Quantity in the next
                // two. DistNumber is cleared and POSNR gets a new GUID.
                if (line.Properties.Exists(k => k.Name.EqualsICIC("MngMethod")) && line.GetValue<string>("MngMethod").EqualsICIC("D"))
                {
                    itm.Header["POSNR"] = Guid.NewGuid().ToString();
                    itm.Header["DistNumber"] = string.Empty;
                    AddSubLine(conn, line, itm, 0, itm.GetValue<double>("Quantity"), itm.GetValue<double>("Quantity"), 1);
                    return;
                }

                // Copying picked quantities defaults to true. When the flag is present, a zero
                // PickQtty turns it off, and a "Catch Weight" selection always turns it back on.
                if (line.Properties.Exists(k => k.Name.EqualsICIC("CopyPickedItemsFromPickList")))
                {
                    copyPickedItemsFromPickList = line.GetValue<bool>("CopyPickedItemsFromPickList");
                    if (line.GetValue<double>("PickQtty") == 0)
                        copyPickedItemsFromPickList = false;
                    if (line["SelectionType"] == "Catch Weight")
                        copyPickedItemsFromPickList = true;
                }

                // manageType stays "B" unless the line carries MngMethod. The catch-weight box
                // split below only runs for an exact, case-sensitive "B".
                if (line.Properties.Exists(k => k.Name.EqualsICIC("MngMethod")))
                {
                    manageType = line.GetValue<string>("MngMethod");
                }

                if ((line.Properties.Exists(k => k.Name.EqualsICIC("PickAbsEntry"))))
                {
                    pickAbsEntry = line.GetValue<int>("PickAbsEntry");
                    pickLineNum = line.GetValue<int>("PickLineNum");
                }

                var distNumber = (string)itm.Header["DistNumber"];

                // When copying is off, the requested quantity is 0, so every unit of RelQtty ends
                // up in the second sub-line quantity.
                double reqQuantity = copyPickedItemsFromPickList ? itm.Header["PickQtty"] : 0,
                    relQtty = itm.Header["RelQtty"];
                // The item counts as preselected when anything is picked or released.
                if (itm.Header.GetValue<double>("PickQtty") > 0 || relQtty > 0)
                    itm.Header["Preselected"] = true;

                if (catchWeight && manageType.Equals("B"))
                {
                    // The boxes are looked up by pick list entry, pick line and distribution
                    // number. These stay 0 when the line has no PickAbsEntry.
                    var catchWeights = CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, pickAbsEntry, pickLineNum, distNumber);
                    if (reqQuantity > 0 && catchWeights.Count > 0)
                    {
                        double pickedQuantity = 0;

                        foreach (var itemLine in catchWeights)
                        {
                            // The check is done in decimal, so a box that exactly uses up the
                            // remaining request counts as fitting despite double rounding.
                            if ((decimal)reqQuantity - (decimal)itemLine.Header["Quantity"] >= 0)
                            {
                                AddSubLine(conn, line, itm,
                                           itemLine.Header["Quantity"] / itm.GetValue<double>("NumPerMsr"), 0, 0,
                                           itm.GetValue<double>("NumPerMsr"));
                                reqQuantity -= itemLine.Header["Quantity"];
                                pickedQuantity += itemLine.Header["Quantity"];
                            }

                            else
                            {
                                // A box larger than what is left gets a partial sub line for the
                                // remainder, and the request is set to 0. Example: request 10,
                                // boxes 4, 4, 4 give 4, 4, then 2.
                                AddSubLine(conn, line, itm, reqQuantity / itm.GetValue<double>("NumPerMsr"),
                                           Math.Abs(relQtty - reqQuantity - pickedQuantity) /
                                           itm.GetValue<double>("NumPerMsr"),
                                           (relQtty - pickedQuantity) /
                                           itm.GetValue<double>("NumPerMsr"),
                                           itm.GetValue<double>("NumPerMsr"));
                                reqQuantity = 0;
                            }
                        }

                        // Any request left after all boxes, ignoring noise below 4 decimals, gets
                        // one more sub line. Example: request 10, boxes 4 and 4, RelQtty 10,
                        // NumPerMsr 1 give a sub line of 2, 0, 2, 1.
                        if (Math.Round(reqQuantity, 4, MidpointRounding.AwayFromZero) > 0)
                            AddSubLine(conn, line, itm, reqQuantity / itm.GetValue<double>("NumPerMsr"),
                                       Math.Abs(relQtty - reqQuantity - pickedQuantity) /
                                       itm.GetValue<double>("NumPerMsr"),
                                       (relQtty - pickedQuantity) /
                                       itm.GetValue<double>("NumPerMsr"),
                                       itm.GetValue<double>("NumPerMsr"));

                        // When the sales unit comes from the base document, every sub line on the
                        // line gets QuantityCatchWeight 1, including ones added earlier.
                        if (line.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument")) &&
                            line["SalesUoMFromBaseDocument"])
                            line.SubLines.ForEach(k => k["QuantityCatchWeight"] = 1);
                    }
                    else
                    {
                        AddSubLine(conn, line, itm, reqQuantity / itm.GetValue<double>("NumPerMsr"),
                                   Math.Abs(relQtty - reqQuantity) / itm.GetValue<double>("NumPerMsr"),
                                   relQtty / itm.GetValue<double>("NumPerMsr"),
                                   itm.GetValue<double>("NumPerMsr"));
                    }
                    return;
                }

                // All quantities are divided by NumPerMsr. Example: PickQtty 12, RelQtty 20,
                // NumPerMsr 4 give 3, 2, 5 and factor 4.
                AddSubLine(conn, line, itm, reqQuantity / itm.GetValue<double>("NumPerMsr"),
                           Math.Abs(relQtty - reqQuantity) / itm.GetValue<double>("NumPerMsr"),
                           relQtty / itm.GetValue<double>("NumPerMsr"),
                           itm.GetValue<double>("NumPerMsr"));
                return;
            }
            #endregion

        }
    }
}
