/*
 * Builds an inventory transfer document from a posted business item and saves it inside one
 * database transaction. AddInventoryTransferItem copies the posted line, serial, batch and
 * license-plate rows into a new OWTR item. It matches those rows against each other by WMSLineNum,
 * LineId, serial or batch values, and along the way runs direct SQL lookups and updates on plates,
 * bins and batches through the company connector. Plates met during the walk are gathered in a
 * local list and written back onto the posted item, filtered by its SUCode. Only after the walk
 * does it call AddToDB, then commits or rolls back by the returned document entry, while
 * SqlLiteral escapes text placed into the SQL strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns NotFound with an exception when a required collection or row is missing or when
        /// anything in the walk throws; otherwise it returns whatever AddToDB reports. Each early
        /// return inside the transaction block leaves without Commit being called.
        /// </summary>
        [AddApplicationHeaderFilter]
        [Route("InventoryTransfers/Item")]
        public async Task<BusinessItemResult> AddInventoryTransferItem(BusinessItem item)
        {
            // These header values steer the matching below. ItemCode and UoM pick a WTR1 line,
            // SerialNumber selects serial and plate rows, and SUCode filters the plates handed
            // back at the end. UoM is also compared against BatchNum in the batch branch.
            string itemCode = item["ItemCode"];
            string uom = item["UoM"];
            string serial = item["SerialNumber"];
            string SUCode = item["SUCode"];
            BusinessItemResult result;
            // Starts as an empty OWTR item, and the rest of the method only adds rows to its
            // sub-containers. It is written to the database only after the whole walk finishes
            // without an early return.
            var itemToAdd = new BusinessItem(ServicesConstants.OWTR, null);

            // The context is opened for this controller's CompanyDB, and the transaction begun
            // from it is committed or rolled back at the end depending on the new document entry.
            using (DbContext db = DbContextProvider.Instance.CreateContext(this.CompanyDB))
            {
                using (var trans = db.BeginTransaction())
                {
                    try
                    {
                        // The connector's Command object runs every raw SQL lookup and update
                        // below, against STLP, OBIN and OBTN.
                        SBODataConnector cnt = db.GetCompanyInstance();
                        // Seed step: when the posted item has an empty Lines value but does carry
                        // sub-containers, its WTR1 rows are copied one by one, then the WTR1, IBT1
                        // and SRI1 collections are attached to the new document. This way the
                        // later lookups on itemToAdd find these collections.
                        if (string.IsNullOrEmpty(item["Lines"].ToString()) && item.SubBusinessItemsContainer.Count > 0)
                        {
                            SubBusinessItemContainerCollection BinTransfers = item.GetSubBusinessItem(ServicesConstants.WTR1);
                            SubBusinessItemContainerCollection SerialTransfers = item.GetSubBusinessItem(ServicesConstants.SRI1);
                            SubBusinessItemContainerCollection BatchTransfers = item.GetSubBusinessItem(ServicesConstants.IBT1);
                            SubBusinessItemContainerCollection lines = item.GetSubBusinessItem(ServicesConstants.WTR1);

                            foreach (SubBusinessItemContainer line in lines)
                            {
                                itemToAdd.SubBusinessItemsContainer.Add(line, true);
                            }

                            itemToAdd.SubBusinessItemsContainer.Add(BinTransfers, true);
                            itemToAdd.SubBusinessItemsContainer.Add(BatchTransfers, true);
                            itemToAdd.SubBusinessItemsContainer.Add(SerialTransfers, true);


                        }

                        var BinItems = itemToAdd.GetSubBusinessItem(ServicesConstants.WTR1);
                        foreach (var binItem in BinItems)
                        {
                            var lines = item.SubBusinessItemsContainer[ServicesConstants.WTR1] as SubBusinessItemContainerCollection;
                            int lineId = lines.Where(x => x.Properties["ItemCode"] == itemCode && x.Properties["UoM"] == uom).FirstOrDefault().GetValue<int>("LineId");
                        }
                        // Collects plates met while walking the lines; it becomes the posted
                        // item's LicensePlates list at the end, after the SUCode filter.
                        List<CylaLia.WebAPI.Model.BusinessItem.LicensePlate> serialSU = new List<CylaLia.WebAPI.Model.BusinessItem.LicensePlate>();
                        // The line walk below runs only when the Lines value has no entries.
                        if (item["Lines"].Count == 0)
                        {
                            SubBusinessItemContainerCollection lines = item.GetSubBusinessItem(ServicesConstants.WTR1);
                            // For each posted WTR1 line, the serial row is copied, the line's SRI1
                            // row is found by WMSLineNum, the SRI1 and IBT1 rows tied to it are
                            // copied, and then license plates or batches for that line are
                            // handled.
                            foreach (var currentLine in lines)
                            {
                                var line = currentLine;
                                // subLineNum holds the SRI1 LineId for the current line; the plate
                                // and batch branches reassign it when they switch to a different
                                // matching line.
                                int subLineNum = 0;
                                var serlines = item.GetSubBusinessItem(ServicesConstants.IBT1);

                                // The serial comparison ignores case, so 'ab1' and 'AB1' select
                                // the same IBT1 rows; only the first match is added to the new
                                // document.
                                var serline = serlines.Where(x => x["SerialNumber"].Equals(serial, StringComparison.InvariantCultureIgnoreCase));
                                itemToAdd.SubBusinessItemsContainer[ServicesConstants.IBT1].AddRow(serline.FirstOrDefault(), true);

                                SubBusinessItemContainerCollection binlines = item.GetSubBusinessItem(ServicesConstants.SRI1);
                                // The first SRI1 row with the line's WMSLineNum is the anchor. Its
                                // LineId picks the SRI1 rows to copy, its ItemLine picks IBT1
                                // rows, and whether it lists LicensePlates decides which branch
                                // runs next.
                                var binline = binlines.Where(x => x["WMSLineNum"] == line["WMSLineNum"]);
                                var subLines = binline.FirstOrDefault();
                                subLineNum = subLines.GetValue<int>("LineId");

                                var sublines = item.SubBusinessItemsContainer[ServicesConstants.SRI1].Where(x => x.Properties["LineId"] == subLineNum);
                                itemToAdd.SubBusinessItemsContainer[ServicesConstants.SRI1].AddRow(sublines.FirstOrDefault(), true);


                                // IBT1 rows are matched by comparing their LineId with the
                                // anchor's ItemLine through Equals, and only the first match is
                                // copied.
                                var serialIBT1 = serlines.Where(x => x["LineId"].Equals(subLines["ItemLine"]));
                                itemToAdd.SubBusinessItemsContainer[ServicesConstants.IBT1].AddRow(serialIBT1.FirstOrDefault(), true);


                                // Plate branch: each plate listed on the anchor is processed. A
                                // nonzero anchor LineId takes the direct path; a zero LineId falls
                                // to the matching in the else part.
                                if (subLines.Exists<object>("LicensePlates"))
                                {
                                    var sublineNumer = subLines.GetValue<int>("LineId");
                                    var slpCollection = item.SubBusinessItemsContainer[ServicesConstants.WTSLP];

                                    // binCOllection and itemCOllection are the new document's
                                    // SRSLP and WTSLP containers that receive plate rows, while
                                    // slpCollection is the posted item's WTSLP source.
                                    var binCOllection = itemToAdd.SubBusinessItemsContainer[ServicesConstants.SRSLP];
                                    var itemCOllection = itemToAdd.SubBusinessItemsContainer[ServicesConstants.WTSLP];
                                    foreach (CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer prp in subLines.GetValue<SubBusinessItemContainerCollection>("LicensePlates"))

                                    {
                                        if (!sublineNumer.Equals(0))
                                        {
                                            var slps = slpCollection.Where(x => prp.GetValue<int>("LineId") == sublineNumer);
                                            if (slps.Any())
                                            {
                                                itemCOllection.AddRow(slps.FirstOrDefault(), true);
                                            }
                                            var slpns = binCOllection.Where(x => prp.GetValue<int>("LineId") == sublineNumer);
                                            if (slpns.Any())
                                            {
                                                binCOllection.AddRow(slpns.FirstOrDefault(), true);
                                            }
                                            // Sets LinkedDocType 67 on the plate's STLP record,
                                            // only while that record has Locked = 'N'. The plate
                                            // code passes through SqlLiteral before it is placed
                                            // inside the quoted literal.
                                            cnt.Command.Execute("UPDATE STLP SET LinkedDocType = 67 WHERE Code = '" + SqlLiteral(prp.GetValue<string>("SUCode")) + "' AND Locked = 'N'");
                                        }
                                        else
                                        {
                                            // This path runs when the collection's ToString equals
                                            // the WTR1 name, compared ignoring case; otherwise the
                                            // else path below is used.
                                            if (lines.ToString().EqualsIC(ServicesConstants.WTR1))
                                            {
                                                if (line.Exists<object>("LicensePlates"))
                                                {
                                                    // Looks for an SRSLP row on the same SRI1 LineId
                                                    // whose SerialBatchNumber equals the requested
                                                    // serial, ignoring case. When one exists, the line
                                                    // and that row are added to the new document.
                                                    var binLines = binCOllection.Where(x => x["LineId"] == subLineNum && ((string)x["SerialBatchNumber"]).EqualsIC(serial));
                                                    if (binLines.Any())
                                                    {
                                                        itemCOllection.AddRow(line, true);

                                                        binCOllection.AddRow(binLines.FirstOrDefault(), true);

                                                        var com = cnt.Command;
                                                        // Reads the bin by the matched row's BinAbsEntry. If
                                                        // no record comes back, binEnabled stays false.
                                                        com.Execute("Select * from OBIN where AbsEntry='" + SqlLiteral(Convert.ToString(binLines.FirstOrDefault()["BinAbsEntry"])) + "'");
                                                        bool binEnabled = false;
                                                        if (com.RecordCount > 0)
                                                        {
                                                            binEnabled = (bool)com.Fields.Item("Enabled").Value;
                                                        }
                                                        // The bin is switched on only when it reads as
                                                        // disabled and the plate's BinAbsEntry is above 10.
                                                        // For example, entry 12 on a disabled bin runs the
                                                        // update, while entry 10 does not.
                                                        if (binEnabled == false && prp.GetValue<int>("BinAbsEntry") > 10)
                                                        {
                                                            cnt.Command.Execute("UPDATE OBIN SET Enabled = 'Y' WHERE AbsEntry = " + prp.GetValue<int>("BinAbsEntry"));
                                                        }

                                                        if (prp.Properties.ContainsKey("SUCode"))
                                                        {
                                                            BusinessItem suToAdd = null;
                                                            // The plate is taken from the posted item's
                                                            // LicensePlates when its Code matches SUCode,
                                                            // ignoring case; otherwise it is looked up from the
                                                            // database by that code before being added to
                                                            // serialSU.
                                                            var su = item.LicensePlates.Where(x => ((string)x["Code"]).EqualsIC(prp.GetValue<string>("SUCode")));
                                                            if (su.Any())
                                                            {
                                                                suToAdd = su.FirstOrDefault();
                                                            }
                                                            else
                                                            {
                                                                suToAdd = new LicensePlate(cnt, suToAdd).LookupItemFromDB(prp.GetValue<string>("SUCode"));
                                                            }

                                                            serialSU.Add((LicensePlate)suToAdd.Clone());
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // This path needs the posted WTR1 collection;
                                                // without it the request ends with NotFound before
                                                // anything is written.
                                                if (!item.SubBusinessItemsContainer.ContainsKey(ServicesConstants.WTR1))
                                                {
                                                    return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Bin Transfer not provided in collection.") };

                                                }

                                                var lineg = lines as SubBusinessItemContainerCollection;

                                                // Picks the posted line whose WMSLineNum equals the
                                                // plate's, and makes it the current line. Its SRI1
                                                // row must already be in the new document, or the
                                                // request ends with NotFound.
                                                var subItem = lineg.Where(x => x["WMSLineNum"] == prp.GetValue<int>("WMSLineNum"));
                                                if (subItem.Any())
                                                {
                                                    line = subItem.FirstOrDefault();
                                                    subLineNum = line.GetValue<int>("LineId");

                                                    if (!itemToAdd.SubBusinessItemsContainer[ServicesConstants.SRI1].Where(x => x["WMSLineNum"] == prp.GetValue<int>("WMSLineNum")).Any())
                                                    {
                                                        return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Serial numbers not provided.") };

                                                    }

                                                }

                                                var itemCollection = itemToAdd.SubBusinessItemsContainer[ServicesConstants.WTR1];

                                                // Plate rows are merged only when the new document
                                                // has no WTR1 row yet with this plate's WMSLineNum.
                                                var matchLines = itemCollection.Where(x => x["WMSLineNum"] == prp.GetValue<int>("WMSLineNum"));

                                                if (!matchLines.Any())
                                                {
                                                    if (line.Exists<object>("LicensePlates"))
                                                    {
                                                        string distNumber = prp.GetValue<string>("DistNumber");
                                                        int binAbsEntry = prp.GetValue<int>("BinAbsEntry");

                                                        if (!itemCollection.Where(x => x["WMSLineNum"] == prp.GetValue<int>("WMSLineNum")).Any())
                                                        {
                                                            var hola = itemCollection;
                                                            foreach (var i in hola)
                                                            {
                                                                itemToAdd.SubBusinessItemsContainer[ServicesConstants.WTR1].AddRow(i, true);

                                                            }

                                                            var ibtCollection = item.SubBusinessItemsContainer[ServicesConstants.IBT1];

                                                            // IBT1 rows are matched on DistNumber through
                                                            // EqualsICIC and on the plate's BinAbsEntry. Every
                                                            // match, not only the first, is copied into the new
                                                            // document.
                                                            var ibtline = ibtCollection
                                                                .Where(x =>
                                                                ((string)x.Properties["DistNumber"]).EqualsICIC(distNumber) &&
                                                                x.Properties["BinAbsEntry"] == binAbsEntry);

                                                            var ibtSubline = ibtline.FirstOrDefault();

                                                            var slp = ibtSubline["SU"];
                                                            foreach (var one in slp)
                                                            {
                                                                slp.Add(one, true);
                                                            }

                                                            var ibtlinemul = ibtline;
                                                            foreach (var ibtlines in ibtlinemul)
                                                            {
                                                                itemToAdd.SubBusinessItemsContainer[ServicesConstants.IBT1].AddRow(ibtlines, true);
                                                            }

                                                            // The threshold is checked on the current line's
                                                            // BinAbsEntry, while the update enables the bin
                                                            // whose entry comes from the plate.
                                                            if (line.GetValue<int>("BinAbsEntry") > 10)
                                                            {
                                                                cnt.Command.Execute("UPDATE OBIN SET Enabled = 'Y' WHERE AbsEntry = " + prp.GetValue<int>("BinAbsEntry"));
                                                            }

                                                            if (prp.Properties.ContainsKey("SUCode"))
                                                            {
                                                                LicensePlate suToAdd = null;
                                                                // When the plate is listed on the posted item, its
                                                                // STLP record is re-read by code and by the current
                                                                // line's warehouse, both escaped through SqlLiteral.
                                                                // Otherwise the context's plate list is queried by
                                                                // Code.
                                                                var lp = item.LicensePlates.Where(x => ((string)x["Code"]).EqualsIC(prp.GetValue<string>("SUCode")));
                                                                if (lp.Any())
                                                                {
                                                                    var com = cnt.Command;
                                                                    string query = "SELECT * FROM STLP WHERE Code = '{0}' AND WhsCode = '{1}'".FormatWith(SqlLiteral(prp.GetValue<string>("SUCode")), SqlLiteral(line.GetValue<string>("WhsCode")));

                                                                    com.Execute(query);
                                                                    if (com.RecordCount > 0)
                                                                    {
                                                                        var licPlate = new LicensePlate(com.Fields);

                                                                        licPlate.CopyPropertiesTo(suToAdd);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    db.LicensePlates.List(StringFilter.Create("Code").Equal(prp.GetValue<string>("SUCode")), "Code").CopyPropertiesTo(suToAdd);
                                                                }

                                                                // A plate enters serialSU once per Code, compared
                                                                // ignoring case, so plates coded 'X1' and 'x1' yield
                                                                // one entry.
                                                                if (suToAdd != null && !serialSU.Any(x => x["Code"].Equals(suToAdd["Code"], StringComparison.InvariantCultureIgnoreCase)))
                                                                {
                                                                    serialSU.Add((CylaLia.WebAPI.Model.BusinessItem.LicensePlate)suToAdd.Clone());
                                                                }

                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    // Branch for anchors without plates: it acts only when the
                                    // current line itself lists plates.
                                    if (line.Exists<object>("LicensePlates"))
                                    {
                                        if (!item.SubBusinessItemsContainer.ContainsKey(ServicesConstants.WTR1))
                                        {
                                            return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Bin Transfer not provided in collection.") };

                                        }

                                        var lineg = lines as SubBusinessItemContainerCollection;

                                        // Here the requested UoM value is compared with BatchNum
                                        // to choose the line. The new document's SRI1 must then
                                        // hold a row with that same BatchNum, or the request ends
                                        // with NotFound.
                                        var subItem = lineg.SubBusinessItems.Where(x => x["BatchNum"] == uom);
                                        if (subItem.Any())
                                        {
                                            line = subItem.FirstOrDefault();
                                            subLineNum = line.GetValue<int>("LineId");

                                            if (!itemToAdd.SubBusinessItemsContainer[ServicesConstants.SRI1].Where(x => x["BatchNum"] == uom).Any())
                                            {
                                                return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Serial numbers not provided.") };

                                            }

                                        }

                                        // Batches path: the posted item's CodeBars value lets a
                                        // WTR1 row in the new document match either by WMSLineNum
                                        // or by barcode.
                                        if (line.Exists<object>("Batches"))
                                        {
                                            if (!item.SubBusinessItemsContainer.ContainsKey(ServicesConstants.WTR1))
                                            {
                                                return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Bin Transfer not provided in collection.") };

                                            }

                                            string itemBarCode = item.GetValue<string>("CodeBars");


                                            // Without such a row the request stops with NotFound
                                            // before any batch row is touched.
                                            if (!itemToAdd.SubBusinessItemsContainer[ServicesConstants.WTR1].Where(x => x["WMSLineNum"] == line["WMSLineNum"] || x["CodeBars"] == itemBarCode).Any())
                                            {
                                                return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Bin Transfer not provided in collection.") };

                                            }

                                            var selcollection = itemToAdd.SubBusinessItemsContainer[ServicesConstants.WTR1] as SubBusinessItemContainerCollection;

                                            var selines = selcollection.Where(x => x["WMSLineNum"] == line["WMSLineNum"] || x["CodeBars"] == itemBarCode);

                                            if (selines.Any())
                                            {
                                                // The first matching WTR1 row supplies the Batches
                                                // and SerialNumbers collections. lineIDserial ends
                                                // as the LineId of that row's last sub item, because
                                                // the loop overwrites it on each pass.
                                                var sera = selines.FirstOrDefault();
                                                var serials = sera.GetValue<SubBusinessItemContainerCollection>("Batches");
                                                int lineIDserial = 0;
                                                foreach (var iters in sera.SubBusinessItems)
                                                {
                                                    lineIDserial = iters.GetValue<int>("LineId");
                                                }

                                                // The int returned by AddRow is kept as newBinLine
                                                // and compared with SerialNumbers LineId values
                                                // below.
                                                int newBinLine = serials.AddRow(line, true);

                                                // Enables the OBTN record whose SysNumber equals the
                                                // line's SysSerial, only when the line's BinAbsEntry
                                                // is above 8.
                                                if (line.GetValue<int>("BinAbsEntry") > 8)
                                                {
                                                    cnt.Command.Execute("UPDATE OBTN SET Enabled = 'Y' WHERE SysNumber = " + line.GetValue<int>("SysSerial"));

                                                }

                                                var sernrCollect = sera.GetValue<SubBusinessItemContainerCollection>("SerialNumbers");

                                                // Serial rows with LineId equal to lineIDserial are
                                                // appended while no serial row has LineId newBinLine
                                                // yet. Once one does, the request ends with
                                                // NotFound. Example: with lineIDserial 2, newBinLine
                                                // 3 and no row at LineId 3, a row with LineId 2 is
                                                // appended.
                                                foreach (var i in sernrCollect as SubBusinessItemContainerCollection)
                                                {
                                                    int ldserial = i.GetValue<int>("LineId");
                                                    if (ldserial.Equals(lineIDserial))
                                                    {
                                                        if (!sernrCollect.Where(x => x["LineId"] == newBinLine).Any())
                                                        {
                                                            sernrCollect.AddRow(i, true);

                                                        }
                                                        else
                                                        {
                                                            return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Bin Transfer not provided in collection.") };

                                                        }
                                                    }
                                                }


                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // With SUCode empty or null, all gathered plates are returned on the item.
                        // With SUCode 'P1', only plates whose SUCode equals 'P1' are kept.
                        item.LicensePlates = serialSU.Where(z => string.IsNullOrEmpty(SUCode) || z["SUCode"] == SUCode).ToList();
                        
                    }
                    catch (Exception ex)
                    {
                        // Any exception thrown in the walk, including errors from the SQL
                        // commands, is returned as NotFound carrying that exception, and Commit is
                        // not called.
                        return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = ex };
                    }
                    int newDocEntry = 0;
                    if (itemToAdd != null)
                    {
                        // AddToDB receives newDocEntry by ref, and its result becomes the
                        // response. Any status other than Created rolls the transaction back.
                        var result2 = itemToAdd.AddToDB(ref newDocEntry);

                        if (result2.Status != System.Net.HttpStatusCode.Created)
                        {
                            trans.Rollback();
                        }

                        result = result2;
                    }
                    else
                    {
                        return new BusinessItemResult { Status = System.Net.HttpStatusCode.NotFound, Exception = new Exception("Item data missing!.") };
                    }

                    // Commit depends only on a nonzero document entry: if the entry is still 0
                    // after the save, the transaction is rolled back instead.
                    if (newDocEntry != 0)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.Rollback();
                    }

                }

            }

            return result;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal; for example a'b
        /// becomes a''b. A null value stays null, and concatenating a null string into the query
        /// adds nothing.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
