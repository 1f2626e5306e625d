/*
 * Records serial numbers for a goods receipt after the receipt document exists.
 * AddGoodsReceiptSerialization first settles the receipt's DocEntry as a string, taken from the
 * request, from a DocNum lookup in OIGN, or set to "0". It then runs four steps in order: saving
 * serialized items, building serial transaction entries through a Service Layer connection,
 * closing a draft, and printing. Each of those steps sits in its own try block that only logs, so
 * a failure in one does not stop the next. ReceiptSerialNumbers walks the request's line tree from
 * item line to sub-line to serial, and hangs one transaction entry of SubType 9 under each serial.
 */
using System;
using CylaLia.Base.ServiceLayer;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Data;
using CylaLia.Base.Extensions;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using CylaLia.Base.Session;
using CylaLia.WebAPI.Model.Printer;
using static CylaLia.WebAPI.Tools.DocumentsTools.Draft;

namespace CylaLia.WebAPI.Controllers
{
    #region Controller

    [CylaLia.WebAPI.Model.TimeActionFilter.TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Rewrites the request tree in place. Under each serial of each sub-line it puts a single
        /// entry holding the serial's template attribute values, its quantity, the current time,
        /// transaction type 1 and any pallet codes.
        /// </summary>
        private void ReceiptSerialNumbers(BusinessItem value, CylaLia.Base.ServiceLayer.ServiceLayerConnection slConn, string goodsReceiptDocEntry, int userId)
        {
            value.SubLines.ForEach(item =>
            {
                // Attributes are looked up once per item line by ItemCode and Revision, so all
                // serials under one item share one template. A null result leaves only the fixed
                // properties added below.
                List<SerializationTemplateAttribute> attrs = CylaLia.Base.Serialization.Extensions.SerializationExtensions.Manager
                    .GetSerializationTemplateAttributes(Connection, Session, item["ItemCode"], item["Revision"]);
                Dictionary<int, BusinessItem> lstDocEntrys = new Dictionary<int, BusinessItem>();
                item.SubLines.ForEach(subLine =>
                {
                    subLine.SubLines.ForEach(serial =>
                    {
                        // Read before the serial's lists are touched, because it is used again to
                        // find this serial when properties are copied from an earlier line.
                        int wmsLineNum = serial.Properties.GetValue<int>("WMSLineNum");
                        var subItemSerial = new SubBusinessItemContainer();
                        subItemSerial.SubType = 9;
                        if (attrs != null)
                        {
                            for (int i = 0; i < attrs.Count; i++)
                            {
                                // Only template attributes whose Code matches a header name of the
                                // serial, ignoring case, are copied, and each is stored under the
                                // attribute's Name instead of its Code. For example, an attribute
                                // with Code "A" and Name "B" turns serial["A"] into a property
                                // named B.
                                if (!serial.Header.Exists(k => k.Name.EqualsICIC(attrs[i].Code)))
                                    continue;

                                subItemSerial.Properties.Add(new BusinessProperty
                                {
                                    Name = attrs[i].Name,
                                    Value = serial[attrs[i].Code]
                                });
                            }
                        }

                        // The serial's InvQty becomes the entry's QTY, and TransactionDate takes
                        // the server's local time from DateTime.Now.
                        subItemSerial.Properties.Add(new BusinessProperty
                        {
                            Name = "QTY",
                            Value = serial.Properties["InvQty"]
                        });
                        subItemSerial.Properties.Add(new BusinessProperty
                        {
                            Name = "TransactionDate",
                            Value = DateTime.Now
                        });
                        subItemSerial.Properties.Add(new BusinessProperty
                        {
                            Name = "TransactionType",
                            Value = 1
                        });
                        // Pallet codes are copied only when the serial carries them, so entries
                        // without pallets have no such properties at all.
                        if (serial.Properties.ContainsKey("BasePalletCode"))
                            subItemSerial.Properties.Add(new BusinessProperty
                            {
                                Name = "BasePalletCode",
                                Value = serial["BasePalletCode"]
                            });
                        if (serial.Properties.ContainsKey("InventoryPalletCode"))
                            subItemSerial.Properties.Add(new BusinessProperty
                            {
                                Name = "InventoryPalletCode",
                                Value = serial["InventoryPalletCode"]
                            });

                        // The sub-line's children are replaced by a fresh container that holds
                        // just this serial, so the WMSLineNum lookup below can only find the
                        // current serial.
                        subLine.SubLines = new SubBusinessItemContainers();
                        subLine.SubLines.Add(serial);


                        // Searches the second level of the whole request, across all item lines,
                        // for an entry with a non-blank SerializedItem whose DistNumber equals
                        // this serial's, ignoring case. FirstOrDefault takes the first such entry.
                        var prevItem = value.SubLines
                            .SelectMany(l => l.SubLines)
                            .Where(l => !string.IsNullOrWhiteSpace(l.Properties.GetValue<string>("SerializedItem")))
                            .FirstOrDefault(p =>
                                p.Properties.GetValue<string>("DistNumber").Equals(serial.Properties.GetValue<string>("DistNumber"), StringComparison.InvariantCultureIgnoreCase));
                        if (prevItem != null)
                        {
                            // Each header property of that entry except SerializedItem is offered
                            // to the serial. One is added only when the sub-line's header also has
                            // that name and the serial lacks it, so existing serial values are not
                            // overwritten. Unlike the search above, the DistNumber check here is
                            // case-sensitive.
                            prevItem.Header.Where(k => !k.Name.EqualsICIC("SerializedItem"))
                                .ToList()
                                .ForEach(prop =>
                                {
                                    var p = subLine.SubLines.FirstOrDefault(s => s.Properties.GetValue<int>("WMSLineNum").Equals(wmsLineNum));
                                    if (p != null
                                        && subLine.Header.Exists(k => k.Name.EqualsICIC(prop.Name))
                                        && !p.Properties.ContainsKey(prop.Name)
                                        && p.Properties.GetValue<string>("DistNumber").Equals(serial.Properties.GetValue<string>("DistNumber"))
                                        )
                                        p.Properties.Add(new BusinessProperty { Name = prop.Name, Value = prevItem[prop.Name] });
                                });
                        }
                        // Clearing first leaves the new transaction entry as the serial's only
                        // child, whatever the serial held before.
                        serial.SubLines.Clear();
                        serial.SubLines.Add(subItemSerial);
                    });
                });

                foreach (var dstLines in lstDocEntrys.Values)
                {
                    CylaLia.Base.Serialization.SerializationVerification
                        .SerializationVerification.Manager.CloseDocument(Connection, Session, (int)dstLines["docEntry"]);

                    CylaLia.Base.Serialization.Extensions.SerializationExtensions.Manager
                        .ReceiptSerialNumber(slConn, goodsReceiptDocEntry, (int)dstLines["DocEntry"], 59,
                        cardCode: string.Empty, whsCode: (string)dstLines["WhsCode"],
                        series: Convert.ToInt32((string)dstLines["Series"]),
                        binCode: dstLines["BinCode"], remarks: dstLines.GetValue<string>("Remarks"), user: userId, ignoreError: 1);
                }
            });
        }

        #region GoodsReceipt

        /// <summary>
        /// Returns a fresh ProcessResult. Exceptions from the steps wrapped in their own try blocks
        /// are only logged, while one from the DocEntry lookup or from
        /// GenerateAdditionalBatchDetails goes to the outer catch and is rethrown.
        /// </summary>
        [System.Web.Http.HttpPost]
        public CylaLia.Base.ProcessResult AddGoodsReceiptSerialization(CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, bool isServiceLayer = false, int? userId = null)
        {
            var result = new CylaLia.Base.ProcessResult();
            try
            {
                string goodsReceitpDocEntry = null;
                //Get DocEntry and/or New Batches
                if (value.Header.Exists(v => v.Name == "DocEntry"))
                {
                    // A null DocEntry becomes 0, so ToString yields "0" and the DocNum lookup
                    // below still runs.
                    if (value["DocEntry"] == null)
                        value["DocEntry"] = 0;

                    goodsReceitpDocEntry = value["DocEntry"].ToString();
                    // Fills BatchNumber from OIGN only when the header has that field and it is
                    // blank. An empty query result leaves the field unchanged.
                    if (value.Header.Exists(v => v.Name == "BatchNumber") && string.IsNullOrWhiteSpace(value["BatchNumber"]))
                    {
                        var batchNumber = Connection.ExecuteSqlForObject<string>(@"select DistNumber from OIGN where DocEntry = {0}", value["DocEntry"]);
                        if (!string.IsNullOrEmpty(batchNumber))
                            value["BatchNumber"] = batchNumber;
                    }
                }
                // This lookup by DocNum runs only when the request gave no usable DocEntry.
                // When no row matches it falls back to "0", so the later steps run
                // against DocEntry 0.
                if (string.IsNullOrEmpty(goodsReceitpDocEntry) || goodsReceitpDocEntry == "0")
                    goodsReceitpDocEntry = Connection.ExecuteSqlForObject<string>("SELECT DocEntry FROM OIGN WITH (NOLOCK) WHERE DocNum = " + Convert.ToInt32(value["DocNum"]), 0, System.Data.CommandType.Text);
                if (string.IsNullOrEmpty(goodsReceitpDocEntry))
                    goodsReceitpDocEntry = "0";
                _log.Debug("goodsReceitpDocEntry: " + goodsReceitpDocEntry);


                #region Serialization
                try
                {
                    // SaveSerializedItems runs only where serialization is installed, but the
                    // Service Layer steps below run either way.
                    if (Connection.IsSerializationInstalled)
                        SaveSerializedItems(value, Connection, goodsReceitpDocEntry);

                    // The Service Layer session may point at a different company than this
                    // request's session. For the receipt work it is switched to Session.CmpSlId,
                    // then switched back and logged out.
                    CylaLia.Base.ServiceLayer.ServiceLayerConnection slConn = new ServiceLayerConnection(new Model.Printer.Printer(), WMSSession.FromHeader());
                    int CurrntSLId = slConn.GetCompany();
                    if (CurrntSLId != Session.CmpSlId)
                        slConn.SwitchCompany(Session.CmpSlId);
                    int userID = slConn.GetCurrentUserId();
                    // A userId passed in the request is used when given; otherwise the Service
                    // Layer's current user is used.
                    ReceiptSerialNumbers(value, slConn, goodsReceitpDocEntry, userId == null ? userID : (int)userId);
                    if (CurrntSLId != Session.CmpSlId)
                        slConn.SwitchCompany(CurrntSLId);
                    slConn.Logout();
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so draft closing and printing still
                    // run after a serialization failure.
                    _log.Error(ex, ex.Message);
                }

                #endregion Serialization

                #region ClosingDraft
                try
                {
                    bool useDrafts = Header.Draft.Use;
                    string draftDocEntry = Header.Draft.DocEntry;

                    // Closes the draft only when drafts are enabled and a draft DocEntry is given.
                    // CloseDraft runs inside a lock on the object that LockObject returns for this
                    // request.
                    if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
                    {
                        lock (CylaLia.Base.BaseController.LockObject(this.Request))
                        {
                            Manager.CloseDraft(Connection, draftDocEntry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, ex.Message);
                }

                #endregion ClosingDraft

                #region Printer
                try
                {
                    // int.Parse needs goodsReceitpDocEntry to be numeric. The "0" fallback above
                    // covers the empty case, and any print or parse failure is only logged.
                    CylaLia.WebAPI.Model.Printer.Printer printer = new Model.Printer.Printer("GoodsReceipt", Connection, Header, false);
                    printer.PrintAfterAddDoc(int.Parse(goodsReceitpDocEntry), "", 1, isServiceLayer);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, ex.Message);
                }

                #endregion Printer

                // This call sits outside the step try blocks, so it runs even when every step
                // above has failed, and its own exception reaches the outer catch.
                CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.GenerateAdditionalBatchDetails(Connection, goodsReceitpDocEntry, 59);

            }
            catch (Exception exc)
            {
                throw;
            }
            return result;
        }

        #endregion GoodsReceipt
    }

    #endregion Controller

}
