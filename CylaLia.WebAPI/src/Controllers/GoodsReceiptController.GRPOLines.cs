/*
 * Serves the goods-receipt line steps of a warehouse web controller. Each action looks up receipt
 * lines in the database, wraps them in SubBusinessItemContainer objects, checks bins, serials and
 * batches, and posts stock against an SAP Business One purchase delivery note. Line data comes
 * from large SQL queries. They join the add-on transaction table @WADD_ODLN with the open receipt
 * lines in the WMSVOpenGRPO view, filtered by DocKey and operation code. GenerateAllocations is
 * the common step: it adds Highlighted, WMSLineNum, DisplayQty and Location to a line in place
 * before CreateGRPO, ValidateBin, ValidateSerial and ValidateBatch pass that line on. The shared
 * Company transaction is opened and closed through SetTransaction, and ValidateLineId stops it
 * before its lookup.
 */
using System;
using CylaLia.Core.DI;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionStateAttribute(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Prepares a receipt line for the later stock, serial and batch steps. It returns the same
        /// instance it was given, changed in place, so a caller that ignores the return value still
        /// sees the new properties. When the line has sublines, only the sublines are prepared and
        /// the parent is left as it is. An empty subline list prepares nothing. The local function
        /// closes over line, so a subline's bin lookup still goes through the parent's
        /// BinAllocations and falls back to the parent's WhsCode.
        /// </summary>
        private SubBusinessItemContainer GenerateAllocations(SubBusinessItemContainer line)
        {
            // Adds the display properties to one container. Highlighted, WMSLineNum and Location
            // are added only when missing, so values the client already sent are kept. DisplayQty
            // has no such check and is appended each time this runs on the container.
            void AddLocation(SubBusinessItemContainer itm)
            {
                // Highlighted defaults to true, which marks the line as the selected one.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                    itm.Properties.Add(new BusinessProperty
                    {
                        Name = "Highlighted",
                        Value = true
                    });
                // WMSLineNum falls back to the container's own LineId. ActivateLineWMSLIne fills
                // it from the record set's LineID instead.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                    itm.Properties.Add(new BusinessProperty
                    {
                        Name = "WMSLineNum",
                        Value = itm.Properties.GetValue<int>("LineId")
                    });
                // DisplayQty is the Quantity property turned into text with the quantity
                // NumberFormatInfo from FormattingSapSettings, so it follows the configured
                // separators and digits. Quantity itself keeps its value.
                itm.Properties.Add(new BusinessProperty
                {
                    Name = "DisplayQty",
                    Value = itm.Properties["Quantity"].ToString(
                        Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)
                });
                //add Location from Bin Allocation
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
                    if (line.BinAllocations.Exists(prp => prp.Properties["LineId"] == itm.Properties["LineId"]))
                    {
                        // The first allocation whose LineId matches wins, and later ones for the
                        // same line are ignored. The else below binds to the inner if, as C# binds
                        // an else to the nearest if, so when Location already exists neither
                        // branch runs.
                        var allo =
                            line.BinAllocations
                                .FirstOrDefault(prp => prp.Properties["LineId"] == itm.Properties["LineId"]);
                        // Location becomes the bin code that conn resolves from the allocation's
                        // numeric BinAbsEntry.
                        itm.Properties.Add(new BusinessProperty
                        {
                            Name = "Location",
                            Value = conn.BinCode(allo.GetValue<int>("BinAbsEntry"))
                        });
                    }
                    else
                    {
                        // Without a matching allocation, Location is the parent line's WhsCode,
                        // which is a warehouse code and not a bin code.
                        itm.Properties.Add(new BusinessProperty
                        {
                            Name = "Location",
                            Value = line["WhsCode"]
                        });
                    }
            }

            // Only a null SubLines selects the single-line path; a non-null list is walked even
            // when it has no items.
            if (line.SubLines != null)
                foreach (var subLine in line.SubLines)
                    AddLocation(subLine);
            else
                AddLocation(line);

            // The argument itself is returned; no new container is made.
            return line;
        }


        /// <summary>
        /// Computes how much of a line is still to be received: the picked value minus the line
        /// Quantity, never below zero. For example, picked 10 and Quantity 4 give 6, while picked 5
        /// and Quantity 8 give -3, which is returned as 0. It reads only its argument and the
        /// global formatting settings, which is why it can be static.
        /// </summary>
        public static double GetQuantityToBeReceived(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer itm)
        {
            // The picked value is read through the container indexer and then used in double
            // subtraction below.
            var picked = itm["CylaLiaWMS_PQD"];
            // The explicit cast needs Quantity to hold a boxed double; a boxed value of another
            // numeric type makes it throw InvalidCastException.
            var currentQuantity = (double) (itm.Properties) ["Quantity"];

            // value is assigned on both branches before the clamp below.
            double value;
            // The difference is rounded through the company format only when the formatting
            // settings are loaded and system quantities are on. Otherwise the raw difference is
            // used.
            if (FormattingSapSettings.Manager.Loaded && FormattingSapSettings.Manager.UseSysQtys)
            {
                // The two literals compared here differ, so the condition is false and si is the
                // company QtyFormat.
                var si = "Quantity".Equals("Volume") ? AppEngine.AppEngine.Manager.CompanySetup.VolumeFormat : AppEngine.AppEngine.Manager.CompanySetup.QtyFormat;

                // The difference is turned into text with that format and parsed back, so it keeps
                // only the precision the format shows. With a two-decimal format, 2.456 would come
                // back as 2.46.
                value = (picked - currentQuantity).ToString(si).ToDouble();
            }
            else
            {
                // Without the company format, the subtraction keeps the full precision of double.
                value = picked - currentQuantity;
            }


            // When the line Quantity exceeds the picked value, the difference is negative and zero
            // is returned.
            if (value < 0)
                return 0.00;
            else
                return value;
        }

        /// <summary>
        /// Builds a new SubLine container for a receipt line. It has an empty ID, the normal colour
        /// and the LineId given. ItemCode is read from the record-set column named by idField, and
        /// Quantity starts as the text "0".
        /// </summary>
        private SubBusinessItemContainer GenerateLine(int gRPOLineId, Recordset rs, string idField, string itemCode)
        {
            // The Set calls fill the new container's own members. The Add calls after Set(prp =>
            // prp.Properties) add ItemCode, Dscription, Quantity and UomCode, in that order.
            return new SubBusinessItemContainer()
                .Set(prp => prp.Type = "SubLine")
                .Set(prp => prp.Color = Color.Normal)
                .Set(prp => prp.ID = "")
                .Set(prp => prp["LineId"] = gRPOLineId)
                .Set(prp => prp.Properties)
                .Add("ItemCode", rs, idField)
                .Add("Dscription", "Dscription")
                .Add("Quantity", 0.ToString())
                .Add("UomCode", "UomCode");
        }

        /// <summary>
        /// Builds the SubLine from a container that already carries a record set. It uses that
        /// container's LineId and reads the item code from the GRP_ItemCode column.
        /// </summary>
        private SubBusinessItemContainer GenerateLine(SubBusinessItemContainer pickListContainer)
        {
            // The named arguments map the container's Rs and the column name onto the first
            // overload's parameters.
            return GenerateLine(pickListContainer.GetValue<int>("LineId"),
                rs: pickListContainer.Rs,
                idField: "GRP_ItemCode",
                itemCode: "GRP_Itemcode");
        }

        /// <summary>
        /// Tells the client whether a transaction line id resolves to data, and whether the
        /// connection is up.
        /// </summary>
        [CylaLiaAction(Name = "ValidateLineID")]
        public BasicResponse<bool> ValidateLineId(int id)
        {
            // Any open Company transaction is stopped before the lookup, so calling this also ends
            // work begun through SetTransaction.
            Company.StopTransaction();
            // A null result is handled in the response below and causes no exception here.
            var line = GetLineItemByID(id);
            // HasError is true when nothing came back or the connection is down. Data is true only
            // for a non-null result with at least one record. An empty but non-null result
            // therefore gives HasError false and Data false.
            return new BasicResponse<bool>
            {
                HasError = line == null || conn.Connected == false,
                Data = line != null && line.Count > 0
            };
        }

        /// <summary>
        /// Controls the Company transaction from the client. Action 1 first stops any current
        /// transaction. After that, if none is open, one is started whatever the action. Only when
        /// a transaction is already open does Action 3 end it, committing when AcceptTransaction is
        /// true and rolling back otherwise. Any other action value with an open transaction leaves
        /// it as it is.
        /// </summary>
        [CylaLiaAction(Name = "SetTransaction")]
        public void SetTransaction(TransactionSettings transactionSettings)
        {
            // Action 1 always calls StopTransaction, and the InTransaction check below then
            // decides whether a new transaction begins.
            if (transactionSettings.Action == 1)
                Company.StopTransaction();
            // Action 3 sent while no transaction is open takes this branch and starts one instead
            // of ending anything.
            if (Company.InTransaction == false)
            {
                Company.StartTransaction();
            }
            else if (transactionSettings.Action == 3)
            {
                // wf_Commit keeps the work done since StartTransaction; wf_RollBack discards it.
                Company.EndTransaction(transactionSettings.AcceptTransaction
                    ? BoWfTransOpt.wf_Commit
                    : BoWfTransOpt.wf_RollBack);
            }
        }

        /// <summary>
        /// Looks up the line named by the request's LineId and returns a new SubLine built from
        /// that line's record set, with GRP_ItemCode as the item column.
        /// </summary>
        [CylaLiaAction(Name = "SearchLine")]
        public SubBusinessItemContainer SearchLine(SubBusinessItemContainer pickListContainer)
        {
            List<IValidator> validators;

            // The LineId from the request is the key handed to GetLineItemByID.
            var gRPOLine = GetLineItemByID(pickListContainer.GetValue<int>("LineId"));
            if (gRPOLine.IsNotNull())
            {
                // The not-null check is wrapped in a validator, so a failure goes through the same
                // error path as the other validations.
                validators = new List<IValidator>() {new ObjectNotNullValidation(gRPOLine)};
                // ThrowExceptionFromErrorList raises an exception from whatever errors Validate
                // reported for the list.
                ValidatorContainer.Validate(validators).ThrowExceptionFromErrorList();
            }

            // The returned container's LineId is read from the looked-up line, not copied from the
            // request.
            return GenerateLine(gRPOLine.GetValue<int>("LineId"),
                gRPOLine.Rs,
                "GRP_ItemCode",
                "GRP_ItemCode");
        }

        /// <summary>
        /// Finds the receipt lines of a document that carry a scanned item code. It tries four
        /// sources in order and returns the first that gives a result. First come receipt lines
        /// with a positive open quantity, then lines of items without batch or serial handling,
        /// then any receipt line with that code. Last comes the request itself, flagged
        /// SameCodeInOtherLine. If none applies, ItemNotFoundException is thrown. Item codes are
        /// compared with InvariantCultureIgnoreCase, so "abc" matches "ABC".
        /// </summary>
        [CylaLiaAction(Name = "SearchItemCode")]
        public List<SubBusinessItemContainer> SearchItemCode(SubBusinessItemContainer pickListContainer)
        {
            // DocKey picks the receipt document whose lines are queried. ItemCode is the scanned
            // value that every stage filters on.
            var header = pickListContainer.GetValue<int>("DocKey");
            var itemCode = pickListContainer.GetValue<string>("ItemCode");
            // Each matching record becomes a container with ItemCode and Name, its LineId,
            // Highlighted true and SameCodeInOtherLine false. In this first stage Quantity comes
            // from the OpenQty column, which the query fills from the view's OpenCreQty.
            var grpoLines = (from p in GetGRPOLines(header)
                where p.GetValue<string>("ItemCode").Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase)
                select new SubBusinessItemContainer(p.Rs, "ItemCode", "Name",
                        new Dictionary<string, object>
                        {
                            {"LineId", p.GetValue<int>("LineId")},
                            {"Highlighted", true},
                            {"SameCodeInOtherLine", false}
                        })
                    .AddDescriptorProperty("Name")
                    .Add("ItemGroup", "ItemGroup")
                    .Add("Quantity", "OpenQty", LineType.Document)).ToList();

            // Lines with zero or negative open quantity are dropped; open quantities 5, 0 and 2
            // leave two lines.
            var grpoOpenLines = grpoLines.Where(prp => prp.Properties.GetValue<double>("Quantity") > 0).ToList();

            // The first stage that yields lines ends the method, and the later queries are not
            // run.
            if (grpoOpenLines.Count > 0)
            {
                // The first returned line is set to Highlighted true explicitly.
                grpoOpenLines.FirstOrDefault().Properties["Highlighted"] = true;
                return grpoOpenLines;
            }


            // Second stage: lines from GetNoMangeItemLines with operation code "27". Quantity
            // comes from the Quantity column, and no open-quantity filter is applied.
            grpoLines =
                (from p in GetNoMangeItemLines(header, "27")
                    where p.GetValue<string>("ItemCode").Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase)
                    select new SubBusinessItemContainer(p.Rs, "ItemCode", "Name",
                            new Dictionary<string, object>
                            {
                                {"Highlighted", true},
                                {"LineId", p.GetValue<int>("LineId")},
                                {"SameCodeInOtherLine", false}
                            })
                        .AddDescriptorProperty("Name")
                        .Add("ItemGroup", "ItemGroup")
                        .Add("Quantity", "Quantity", LineType.Document)).ToList();
            // Any match from this stage is returned, even one with zero quantity.
            if (grpoLines.Count > 0)
            {
                // As in the first stage, the first line is set to Highlighted true before
                // returning.
                grpoLines.FirstOrDefault().Properties["Highlighted"] = true;
                return grpoLines;
            }

            // Third stage: GetGRPOLines runs again, but Quantity is read from the Quantity column
            // and every matching line is kept, including lines with nothing left open.
            grpoLines =
                (from p in GetGRPOLines(header)
                    where p.GetValue<string>("ItemCode").Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase)
                    select new SubBusinessItemContainer(p.Rs, "ItemCode", "Name",
                            new Dictionary<string, object>
                            {
                                {"LineId", p.GetValue<int>("LineId")},
                                {"Highlighted", true},
                                {"SameCodeInOtherLine", false}
                            })
                        .AddDescriptorProperty("Name")
                        .Add("ItemGroup", "ItemGroup")
                        .Add("Quantity", "Quantity", LineType.Document)).ToList();

            // A non-empty third stage returns all its matches, with the first one highlighted.
            if (grpoLines.Count > 0)
            {
                grpoLines.FirstOrDefault().Properties["Highlighted"] = true;
                return grpoLines;
            }


            // Last stage: if any line of the document has the code, the request is sent back as
            // the only element. It carries SameCodeInOtherLine true, so the client can tell it
            // from a real line match.
            if ((from p in GetGRPOLines(header) select p).Any(pr =>
                pr.Properties.GetValue<string>("ItemCode").Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase)))
            {
                // Add appends a new property; a SameCodeInOtherLine already on the request stays
                // beside it.
                pickListContainer.Properties.Add(new BusinessProperty {Name = "SameCodeInOtherLine", Value = true});
                return new List<SubBusinessItemContainer> {pickListContainer};
            }

            // The exception message takes the ItemCode from the request's properties.
            throw new ItemNotFoundException(pickListContainer.Properties.GetValue<string>("ItemCode"));
        }

        /// <summary>
        /// Rebuilds the receipt line that a transaction row points to. The record set's
        /// BaseLineNumber selects the line, and its LineID becomes WMSLineNum. The result then gets
        /// the same properties GenerateAllocations would add, but Location is looked up in the
        /// request's own BinAllocations.
        /// </summary>
        [CylaLiaAction(Name = "ActivateLineWMSLIne")]
        public SubBusinessItemContainer ActivateLineWMSLIne(SubBusinessItemContainer pickListContainer)
        {
            // Both numbers are read from the request's record set, not from its Properties.
            var wmsLineNum = pickListContainer.Rs.GetValue<int>("LineID");
            int gRPOLineId = pickListContainer.Rs.GetValue<int>("BaseLineNumber");

            // The receipt line is looked up by BaseLineNumber, not by the request's LineID.
            var gRPOLine = GetLineItemByID(gRPOLineId);

            // A null result or one with no records stops the call here.
            if (gRPOLine == null || gRPOLine.Count <= 0)
            {
                // The message is built from "LineId", " = " and the number, led by a space;
                // BaseLineNumber 42 ends in "= 42".
                throw new ItemNotFoundException($" {(I9N.Tools.TI)("LineId") + " = " + gRPOLineId}");
            }

            // The new SubLine is built from the looked-up line's LineId and record set, with
            // GRP_ItemCode as the item column.
            var p = GenerateLine(gRPOLine.GetValue<int>("LineId"),
                gRPOLine.Rs,
                "GRP_ItemCode",
                "GRP_ItemCode");

            // As in GenerateAllocations, Highlighted is added only when missing.
            if (!p.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                p.Properties.Add(new BusinessProperty {Name = "Highlighted", Value = true});

            // WMSLineNum takes the transaction row's LineID read above, which can differ from the
            // line's LineId.
            if (!p.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                p.Properties.Add(new BusinessProperty {Name = "WMSLineNum", Value = wmsLineNum});

            // DisplayQty is the Quantity property as text in the configured quantity number
            // format.
            p.Properties.Add(new BusinessProperty
            {
                Name = "DisplayQty",
                Value = p.Properties["Quantity"].ToString(
                    Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)
            });
            //add Location from Bin Allocation
            if (!p.Properties.Exists(prp => prp.Name.Equals("Location")))
                if (new List<SubBusinessItemContainer>(pickListContainer.BinAllocations).Exists(prp => prp.Properties["LineId"] == p.Properties["LineId"])
                )
                {
                    // The first allocation whose LineId equals the new line's LineId supplies
                    // BinAbsEntry. BinAllocations is copied into a List above only to call Exists
                    // on it.
                    var allo =
                        pickListContainer.BinAllocations
                            .FirstOrDefault(prp => prp.Properties["LineId"] == p.Properties["LineId"]);

                    // conn turns the numeric BinAbsEntry into the bin code stored as Location.
                    p.Properties.Add(new BusinessProperty
                    {
                        Name = "Location",
                        Value = conn.BinCode(allo.GetValue<int>("BinAbsEntry"))
                    });
                }
                else
                {
                    // Without a matching allocation, Location is the WhsCode read from lineItem.
                    p.Properties.Add(new BusinessProperty
                    {
                        Name = "Location",
                        Value = lineItem["WhsCode"]
                    });
                }

            // A new container is returned; the request is not changed.
            return p;
        }

        /// <summary>
        /// Counts the records GetGRPOLines returns for the DocKey and reports the count as Type
        /// text; three rows give "Items = 3". Rows from both blocks of the query's UNION ALL are
        /// counted.
        /// </summary>
        [CylaLiaAction(Name = "CountGRPOLines")]
        public SubBusinessItemContainer CountGRPOLines(SubBusinessItemContainer pickListContainer)
        {
            // The LINQ query enumerates the record set and Count() walks it to the end.
            var countGRP =
                (from p in GetGRPOLines(pickListContainer.GetValue<int>("DocKey")) select p).Count();
            // The count is sent back only as the Type string of an otherwise empty container.
            return new SubBusinessItemContainer()
                .Set(prp => prp.Type = $"Items = {countGRP}");
        }

        /// <summary>
        /// Posts received stock for one picked line into the goods receipt document. It loads the
        /// document named by DocKey and checks the warehouse. It then prepares the first SubMenu
        /// entry with GenerateAllocations and moves the document to the matching line. Position,
        /// quantity and unit validators run next, and AddStock is called last. The AddStock result
        /// is returned as the Type of a new container.
        /// </summary>
        [CylaLiaAction(Name = "CreateGRPO")]
        public SubBusinessItemContainer CreateGRPO(BusinessItem pickList)
        {
            // The validators collected in this list are run together by the Validate call near the
            // end.
            var grpo = new List<IValidator>();
            // oPurchaseDeliveryNotes is the Business One object type for goods receipt POs, and
            // DocKey is passed as its key. The warehouse check below reads Lines.WarehouseCode
            // before SetCurrentLine runs, so it sees the line the document is on after loading.
            Document grpDocument = Company.GetBusinessObject(BoObjectTypes.oPurchaseDeliveryNotes,
                pickList.GetValue<int>("DocKey"));
            //WH Validation
            if (grpDocument.Lines.WarehouseCode.Equals(pickList.GetValue<string>("WarehouseCode"), System.StringComparison.InvariantCultureIgnoreCase) == false)
                throw new WarehousesMissmatchException(pickList.GetValue<string>("WarehouseCode"),
                    grpDocument.Lines.WarehouseCode);
            //Allocate Bins
            var buffer = GenerateAllocations(pickList.SubMenu.FirstOrDefault());
            // Registers a not-null check on the loaded document.
            grpo.Add(new ObjectNotNullValidation(grpDocument));

            // GetPickListLineIDByLineLum maps the prepared buffer to a document line index. Later
            // Lines reads, such as RemainingOpenQuantity, refer to that line.
            grpDocument.Lines.SetCurrentLine(GetPickListLineIDByLineLum(grpDocument, buffer));

            // Quantity and UomCode come from the prepared first SubMenu item, not from the
            // document.
            var qty = buffer.Properties.GetValue<double>("Quantity");
            var uom = buffer.Properties.GetValue<string>("UomCode");

            // The position check is given the value that buffer.Operation returns for
            // BinLocationConstants.Default.
            grpo.Add(new OperationCodeValidation(OperationCodeType.BadPosition)
            {Value = buffer.Operation.GetValue(BinLocationConstants.Default)});
            // Gets the line's remaining open quantity minus the requested quantity. With 10 open,
            // a request of 4 gives 6 and a request of 12 gives -2. The message is translated from
            // the developer language into the database language.
            grpo.Add(new LowerOrZeroValidation(grpDocument.Lines.RemainingOpenQuantity - qty)
            {
                Value = new I9N.Tools.TranslatableString("Invalid value. Terned back to line default.")
                    .TranslateByDevLangToDBLanguage()
            });
            // Checks the requested unit code; its message is translated the same way.
            grpo.Add(new UomCodeValidation(uom)
            {
                Value = new I9N.Tools.TranslatableString("Invalid UoM. Terned back to line defaut (IUOM).")
                    .TranslateByDevLangToDBLanguage()
            });
            // All four validators run in one call, and an exception is thrown from the collected
            // errors before any stock is added.
            ValidatorContainer.Validate(grpo.ToList()).ThrowExceptionFromErrorList();
            // AddStock runs only after every validation passed. It receives the prepared buffer
            // for the current line.
            var result = grpDocument.AddStock(buffer);
            // The AddStock result is passed back to the client as Type.
            return new SubBusinessItemContainer().Set(prp => prp.Type = result);
        }

        /// <summary>
        /// Confirms the scanned Location names an existing bin and prepares the container in place
        /// through GenerateAllocations. It then adds DisplayQty with the quantity still to be
        /// received and returns the request container itself.
        /// </summary>
        [CylaLiaAction(Name = "ValidateBin")]
        public SubBusinessItemContainer ValidateBin(SubBusinessItemContainer pickListContainer)
        {
            var wmsLineNum = pickListContainer.GetValue<int>("LineId");
            var pickList = pickListContainer.GetValue<int>("DocKey");
            var index = pickListContainer.Rs.GetValue<int>("ItemIndex");

            var bin = pickListContainer.Properties.GetValue<string>("Location");
            // The count matches BinCode exactly. The scanned text goes through
            // EncodeStringForSQLQuery before it is put inside the quoted literal. COUNT always
            // yields one row, so column 0 is read.
            var binCount =
                Recordset.Query(
                        "SELECT COUNT(\"AbsEntry\") FROM \"OBIN\" WHERE \"OBIN\".\"BinCode\" = '{0}'",
                        bin.EncodeStringForSQLQuery())
                    .GetValue<int>(0);
            // Zero matching bins means the scanned location is not a bin.
            if (binCount <= 0)
            {
                throw new BinLocationNotFound(bin);
            }

            // GenerateAllocations changes pickListContainer in place, so buffer and
            // pickListContainer are the same object.
            var buffer = GenerateAllocations(pickListContainer);


            // This DisplayQty is the double from GetQuantityToBeReceived; the property list can
            // also hold the text DisplayQty added by GenerateAllocations.
            pickListContainer.Properties.Add(
                new BusinessProperty {Name = "DisplayQty", Value = GetQuantityToBeReceived(pickListContainer)});
            return pickListContainer;
        }

        /// <summary>
        /// Runs the same steps as ValidateBin under its own action name: bin count check, in-place
        /// preparation, then a DisplayQty from GetQuantityToBeReceived.
        /// </summary>
        [CylaLiaAction(Name = "ValidateBinBackup")]
        public SubBusinessItemContainer ValidateBinBackup(SubBusinessItemContainer pickListContainer)
        {
            var wmsLineNum = pickListContainer.GetValue<int>("LineId");
            var pickList = pickListContainer.GetValue<int>("DocKey");
            var index = pickListContainer.Rs.GetValue<int>("ItemIndex");

            var bin = pickListContainer.Properties.GetValue<string>("Location");
            var binCount =
                Recordset.Query(
                        "SELECT COUNT(\"AbsEntry\") FROM \"OBIN\" WHERE \"OBIN\".\"BinCode\" = '{0}'",
                        bin.EncodeStringForSQLQuery())
                    .GetValue<int>(0);
            // Zero matching bins throws BinLocationNotFound with the scanned location.
            if (binCount <= 0)
            {
                throw new BinLocationNotFound(bin);
            }

            // As in ValidateBin, the container is prepared in place and the same instance is
            // returned below.
            var buffer = GenerateAllocations(pickListContainer);


            pickListContainer.Properties.Add(
                new BusinessProperty {Name = "DisplayQty", Value = GetQuantityToBeReceived(pickListContainer)});
            return pickListContainer;
        }


        /// <summary>
        /// Three validators are built, for a serial repeated in the transaction, a serial already
        /// on the list, and an item without serial handling. All of them are run before AddSerial.
        /// </summary>
        [CylaLiaAction(Name = "ValidateSerial")]
        public SubBusinessItemContainer ValidateSerial(SubBusinessItemContainer pickListContainer)
        {
            // The transaction check receives the whole request container.
            IValidator serialInTransaction = new SerialNotInTransactionValidation(pickListContainer)
            {
                Value = "Reapeted serial number in transaction!"
            };

            // ItemCode and SerialNumber come from the request. The serial also goes into the list
            // message and is passed to AddSerial.
            var itemCode = pickListContainer.GetValue<string>("ItemCode");
            var serialNumber = pickListContainer.GetValue<string>("SerialNumber");
            // The on-list check is built from the lines GetResevedLines returns.
            IValidator serialNotOnList = new SerialNotOnListValidation(GetResevedLines())
            {
                Value = $"Serial Number {serialNumber} found on list ."
            };
            // Checks the item code read above, with a message naming that code.
            IValidator itemHasSerial =
                new ItemHasSerialValidation(itemCode) {Value = $"Item is not batch/serial type: {itemCode}"};

            var simpleBatchList = GetResevedLines();

            // The three validators go into one list, so a single Validate call covers them all.
            List<IValidator> validators = new List<IValidator>
            {
                serialInTransaction,
                serialNotOnList,
                itemHasSerial
            };
            // Raises from the errors the validators reported, before any line lookup is done.
            ValidatorContainer.Validate(validators).ThrowExceptionFromErrorList();

            // DocLine is read as text and converted. Convert.ToInt32 returns 0 for a null string
            // and throws FormatException for non-numeric text.
            var sysLinesSbo = GetLineItemByID(Convert.ToInt32(
                pickListContainer.Properties.GetPropertyValue<string>("DocLine")));
            // A null lookup stops the call with a plain Exception naming this method.
            if (sysLinesSbo is null)
                throw new Exception("sysLinesSbo in ValidateSerial method is null");

            // The request is prepared in place, so buffer is pickListContainer with the display
            // and location properties added.
            var buffer = GenerateAllocations(pickListContainer);
            // AddSerial receives the line record and the scanned serial, and its result is what
            // the client gets back.
            var resultJson = buffer.AddSerial(sysLinesSbo, serialNumber);
            // Type is assigned twice; the second assignment wins, so Type ends up as resultJson.
            return new SubBusinessItemContainer().Set(prp => prp.Type = "SubLine" ).Set(prp => prp.Type = resultJson);
        }

        /// <summary>
        /// Spreads a line's quantity over its bin allocations, walking from the last allocation to
        /// the first. The remainder starts as Quantity divided by UoMFactor, and each allocation's
        /// capacity is its Quantity minus Used. Allocations with no capacity are removed. The
        /// allocation where the remainder runs out has its Quantity lowered by the excess, and the
        /// walk stops there. The method returns null when BinAllocations is null or empty.
        /// </summary>
        public static List<SubBusinessItemContainer> CalculateAllocationByBin(SubBusinessItemContainer ssbic)
        {
            // Null allocations and an empty list both give null, not an empty list, so callers
            // must check for null.
            if (ssbic.BinAllocations == null)
                return null;
            // Removals below work on this new list, not on ssbic.BinAllocations itself.
            var bins = new List<SubBusinessItemContainer>(ssbic.BinAllocations);
            if (bins.Count <= 0)
                return null;

            // sorted refers to the same list as bins, so removals through either name change both.
            var sorted = bins;
            // Example: Quantity 10 and UoMFactor 2 give a remainder of 5.
            var remQty = ssbic.Quantity / ssbic.UoMFactor;
            // Walking backwards keeps Remove from shifting the indices still to be visited. Trace
            // with the remainder 5 and allocations A 4/0, B 3/1, C 2/2 (Quantity/Used). C has
            // capacity 0 and is removed. B's capacity of 2 leaves 3. A's capacity of 4 leaves -1,
            // so A's Quantity becomes 3 and the loop stops. The result is A(3), B(3).
            for (var i = bins.Count - 1; i >= 0; i--)
            {
                {
                    // v is read by index before Remove can change the list.
                    var v = sorted[i];
                    // Capacity is what the allocation still holds; a Used of 3 against a Quantity
                    // of 3 gives 0.
                    var ailoQty = v.Quantity - v.Used;
                    // Zero or negative capacity counts as full.
                    if (ailoQty <= 0)
                    {
                        // A full allocation is taken out of the result and adds nothing to the
                        // remainder.
                        sorted.Remove(v);
                        continue;
                    }

                    // Each allocation with capacity takes as much of the remainder as it can hold.
                    remQty -= ailoQty;
                    // A remainder of zero or less means this allocation covers the rest of the
                    // line.
                    if (remQty <= 0)
                    {
                        // Adding the negative remainder cuts Quantity by the excess: a capacity of
                        // 4 and a remainder of -1 turn Quantity 4 into 3. Allocations at lower
                        // indices stay in the list unchanged.
                        v.Quantity += remQty;
                        break;
                    }
                }
            }


            // If the remainder never reaches zero, every allocation with capacity is returned with
            // its Quantity unchanged.
            return sorted;
        }

        /// <summary>
        /// Prepares the request and hands the scanned batch to AddBatch for the line named by
        /// DocLine. Unlike ValidateSerial, it runs no validators first.
        /// </summary>
        [CylaLiaAction(Name = "ValidateBatch")]
        public SubBusinessItemContainer ValidateBatch(SubBusinessItemContainer pickListContainer)
        {


            // ItemCode and BatchNumber come from the request; only the batch number goes on to
            // AddBatch.
            var itemCode = pickListContainer.GetValue<string>("ItemCode");
            var batchNumber = pickListContainer.GetValue<string>("BatchNumber");

            // DocLine goes through Convert.ToInt32, so null text becomes 0 and non-numeric text
            // throws FormatException.
            var sysLinesSbo = GetLineItemByID(Convert.ToInt32(
                pickListContainer.Properties.GetPropertyValue<string>("DocLine")));

            // A null lookup ends the call with a plain Exception naming this method.
            if (sysLinesSbo == null)
                throw new Exception("SysLinesSBO in ValidateBatch method is null");


            // As in ValidateSerial, buffer is the request itself after GenerateAllocations has
            // changed it.
            var buffer = GenerateAllocations(pickListContainer);

            // AddBatch receives the line record and the scanned batch number.
            var resultJson = buffer.AddBatch(sysLinesSbo, batchNumber);
            // The second Set overwrites Type, so the client receives the AddBatch result.
            return new SubBusinessItemContainer().Set(prp => prp.Type = "SubLine").Set(prp => prp.Type = resultJson);
        }

        #region Lines Get

        /// <summary>
        /// Queries the transaction rows of a document for items that are neither batch- nor
        /// serial-managed but are inventory items (ManBtchNum 'N', ManSerNum 'N', InvntItem 'Y' in
        /// OITM). Placeholder {0} is the DocKey and {1} the operation code; SearchItemCode passes
        /// "27".
        /// </summary>
        private Recordset GetNoMangeItemLines(int docKey, string operation)
        {
            // The TAB CTE takes @WADD_ODLN rows of this DocKey and operation code that have
            // U_OptionalFields set, leaving out rows listed under code '-1' as AutoReceipt. The A
            // CTE numbers rows per LineId with ROW_NUMBER. BaseQty then holds the row's U_Quantity
            // on row 1 and 0 on later rows, so a quantity is counted once per line. Receipt lines
            // are joined on the text 'S'||LineNum. The final filter keeps only lines that have a
            // transaction row for this DocKey.
            Recordset rs = conn.Query(@" WITH ListOfTransaction as ( 
SELECT ""LineID"",ABS(""BaseLineNumber"") as ""Line"" FROM ""@WADD_ODLN"" 
WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode""  in ('10') 
and ""U_OptionalFields""  is null and ""LineId"" NOT IN (
SELECT ""LineID"" 
FROM ""@WADD_ODLN"" 
WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('13', '-10') and ""LineId"" not in (Select ""Line"" from ""ListOfTransaction"")) 
), 
ListOfNoMenageItem as
( SELECT DISTINCT lines.""DocEntry"",lines.""LineNum"", lines.""ItemCode"",lines.""Dscription"",itm.""SalUnitMsr"",G.""ItmsGrpNam"" AS ""GroupName""
FROM ""OGRP"" G LEFT JOIN ""OITM"" itm on itm.""ItmsGrpCod"" = G.""ItmsGrpCod""  
RIGHT JOIN PDN1 lines ON itm.""ItemCode"" = lines.""ItemCode""
 WHERE lines.""DocEntry"" = ( SELECT DISTINCT GRP_DOCENTRY FROM ""@WADD_OGRP"" WHERE GRP_DOCKEY = {0})
AND itm.""ManBtchNum""  = 'N' AND itm.""ManSerNum""  = 'N' and itm.""InvntItem""  = 'Y' 
    ), 
TAB (temp, barcode, qty, Used,line,type, tail) as 
(SELECT A.""LineId"" as temp, B.""U_Barcode"" as barcode, 1 as qty,A.""U_PickedQuantity"" as Used,A.""LogInstanc"" as line,'odln' as type
				FROM ""@WADD_ODLN"" A
				LEFT OUTER JOIN ""@WADD_OIGE_DATA"" B
				ON A.""U_OptionalFields"" = B.""LineID""
                WHERE A.""U_DocKey"" = '{0}' and ""SAP_BaseDocEntry"" in ( select ""DocEntry"" from ODLN O2 where O2.""DocEntry"" in (select ""DocEntry"" from ""@WADD_OIGE"" where ""DocKey"" = '{0}'))  and ""U_OperationCode"" IN ('{1}')
and ""U_OptionalFields"" is not null
                   AND A.""LineId"" NOT IN (
                    SELECT ""LineId"" 
                    FROM ""@WADD_ODLN"" 
                    WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" ='-1' AND IFNULL(""SAP_BaseDocType"",'') = 13 AND IFNULL(""TransactionReference"",'') = 'AutoReceipt')) ,
                     A as(
SELECT  ROW_NUMBER() OVER (PARTITION BY ""LineId"" order by temp) AS rw, Temp.* FROM TAB as temp where type = 'odln'
                      )
SELECT DISTINCT
N.""DocEntry"" as ""GRP_DocEntry"",
N.""LineNum"" as ""GRP_LineNum"",
N.""ItemCode"" as ""GRP_ItemCode"",
N.""Dscription"" as ""GRP_Dscription"",
(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
N.""GroupName"" as ""GRP_GroupName"",
A.line as ""LineId"", 
A.*,
--CASE WHEN A.rw = 1 THEN A.qty - DOD.Used ELSE A.qty END as Qty,
--CASE WHEN A.rw = 1 THEN 0 ELSE A2.qty - A.qty END as QtyToPick,
CASE WHEN A.rw = 1 THEN DOD.""U_Quantity"" ELSE 0 END as BaseQty
FROM ListOfNoMenageItem as N
left join A on concat('S',A.""temp"") =  concat('S',N.""LineNum"")
--left join A as A2 on A.temp = A2.temp and  A2.rw = (A.rw  + 1)
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line

LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc

WHERE DOD.LogInstanc is not null
and DOD.""U_DocKey"" = '{0}'", docKey, operation);
            // The record set is returned as the query left it; callers enumerate it.
            return rs;
        }

        /// <summary>
        /// Lists the received lines of a document with their open quantities. Two SELECT blocks are
        /// joined by UNION ALL. The first marks rows QtyNotRead 'True' with BaseQty 0 and the base
        /// document type and entry from PDN1. The second marks rows 'False' with base type '-1' and
        /// entry -1, and gives BaseQty on the first row per line. Only operation codes 11 and 12
        /// are read.
        /// </summary>
        private Recordset GetGRPOLines(int docKey)
        {
            // Lines come from the WMSVOpenGRPO view for the DocEntry stored under this GRP_DocKey
            // in @WADD_OGRP, and OpenCreQty becomes OpenQty. The join on GrpoId with WHERE A.line
            // is not null keeps only lines that have a transaction row. The second block also
            // requires that row to belong to this DocKey.
            Recordset rs = conn.Query(@" WITH ListOfTransaction as ( 
SELECT ""LineID"", ABS(""BaseLineNumber"") as ""Line"" FROM ""@WADD_ODLN"" 
WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode""  in ('11','12') 
and ""U_OptionalFields""  is null and ""LineId"" NOT IN (
SELECT ""LineID"" 
FROM ""@WADD_ODLN"" 
WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('13', '-10') and ""LineId"" not in (Select ""Line"" from ""ListOfTransaction"")) 
), TAB(temp, barcode, qty, Used,line,type, tail) as
 (SELECT A.""LineId"" as temp, B.""U_Barcode"" as barcode, 1 as qty,A.""U_PickedQuantity"" as Used,A.""LogInstanc"" as line,'odln' as type
				FROM ""@WADD_ODLN"" A
				LEFT OUTER JOIN ""@WADD_OIGE_DATA"" B
				ON A.""U_OptionalFields"" = B.""LineID"" 
                WHERE A.""U_DocKey"" = '{0}' and ""SAP_BaseDocEntry"" in ( select ""DocEntry"" from ODLN O2 where O2.""DocEntry"" in (select ""DocEntry"" from ""@WADD_OIGE"" where ""DocKey"" = '{0}'))  and ""U_OperationCode"" in ('11','12')
and A.""U_OptionalFields"" is not null
                   AND A.""LineId"" NOT IN (
                    SELECT ""LineId"" 
                    FROM ""@WADD_ODLN"" 
                    WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('13', '-10')
                    AND IFNULL(""SAP_BaseDocType"",'') = 13 AND IFNULL(""TransactionReference"",'') = 'AutoReceipt')
) , A as(
SELECT  ROW_NUMBER() OVER (PARTITION BY ""LineId"" order by temp) AS rw, Temp.* FROM TAB as temp where type = 'odln'
)
SELECT DISTINCT
	N.""DocEntry"" as ""GRP_DocEntry"",
	N.""LineNum"" as ""GRP_LineNum"",
	N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
    A.temp as OrignalLogInstname,
	A.line as ""LineId"", 
	DOD.""Name"",
	COALESCE(N.""GRP_BaseDocType"",'') AS GRP_BaseDocType,
	COALESCE(N.""GRP_BaseDocEntry"",0) AS GRP_BaseDocEntry,
    A.*,
    'True' as ""QtyNotRead"",
	0 as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""
FROM ""OGRP"" G 
RIGHT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"" ,
    PDN1.""ItmsGrpCod"",
    PDN1.""BaseType"" as ""GRP_BaseDocType"",
    PDN1.""BaseEntry"" as ""GRP_BaseDocEntry"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" 
WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = {0})) as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
left join A on A.""temp"" =  N.""GrpoId""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line
LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc
WHERE A.line is not null

UNION ALL 

SELECT '' as InvoiceObjType, '' as InvoiceDocNum, '' as InvoiceStatus, '' as InvoiceLineStatus, '' ""LineNum"",
'' as InvLineNum,
N.DocKey, N.""DocEntry"" as ""GRP_DocEntry"",
N.""LineNum"" as ""GRP_LineNum"",
N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.line as ""LineId"", 
	DOD.""Name"",
	'-1' AS GRP_BaseDocType,
	 -1 AS GRP_BaseDocEntry,
    A.*,
	'False' as ""QtyNotRead"",
CASE WHEN A.rw = 1 THEN DOD.""U_Quantity"" ELSE 0 END as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""

from ""OGRP"" G RIGHT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"" ,
    PDN1.""ItmsGrpCod"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" 
WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = {0})) as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
left join A on A.""temp"" =  N.""GrpoId""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line

LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc
WHERE A.line is not null
and DOD.""U_DocKey"" = '{0}' 
", docKey);
            // SearchItemCode and CountGRPOLines read this record set; CountGRPOLines counts the
            // rows of both UNION ALL blocks.
            return rs;
        }

        /// <summary>
        /// Same line listing as GetGRPOLines(int) with the same two-block layout. Both blocks add a
        /// filter on the item group code.
        /// </summary>
        private Recordset GetGRPOLines(int docKey, int itmsGroupCod)
        {
            // Placeholder {1} is the item group. The view is filtered by ItmsGrpCod = {1}, and the
            // second block also compares N.ItmsGrpCod with '{1}' as a quoted value.
            Recordset rs = conn.Query(@" WITH ListOfTransaction as ( 
SELECT ""LineID"",ABS(""BaseLineNumber"") as ""Line"" FROM ""@WADD_ODLN"" 
WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode""  in ('11','12') 
and ""U_OptionalFields""  is null and ""LineId"" NOT IN (
SELECT ""LineID""
			FROM ""@WADD_ODLN"" 
			WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('13', '-10') and ""LineId"" not in (Select ""Line"" from ""ListOfTransaction"")) 
), 
TAB (temp, barcode, qty, Used,line,type, tail) as 
(SELECT A.""LineId"" as temp, B.""U_Barcode"" as barcode, 1 as qty,A.""U_PickedQuantity"" as Used,A.""LogInstanc"" as line,'odln' as type
				FROM ""@WADD_ODLN"" A
				LEFT OUTER JOIN ""@WADD_OIGE_DATA"" B
				ON A.""U_OptionalFields"" = B.""LineID"" 
                WHERE A.""U_DocKey"" = '{0}' and ""SAP_BaseDocEntry"" in ( select ""DocEntry"" from ODLN O2 where O2.""DocEntry"" in (select ""DocEntry"" from ""@WADD_OIGE"" where ""DocKey"" = '{0}'))  and ""U_OperationCode"" in ('11','12')
and A.""U_OptionalFields"" is not null
                   AND A.""LineId"" NOT IN (
                    SELECT ""LineId"" 
				    FROM ""@WADD_ODLN"" 
				    WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" ='-1' AND IFNULL(""SAP_BaseDocType"",'') = 13 AND IFNULL(""TransactionReference"",'') = 'AutoReceipt')) , 
A as(
SELECT  ROW_NUMBER() OVER (PARTITION BY ""LineId"" order by temp) AS rw, Temp.* FROM TAB as temp where type = 'odln'
                      )
                      SELECT DISTINCT
	N.""DocEntry"" as ""GRP_DocEntry"",
	N.""LineNum"" as ""GRP_LineNum"",
	N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
          (Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.temp as OrignalLogInstname,
    	A.line as ""LineId"", 
     	DOD.""Name"",
        COALESCE(N.""GRP_BaseDocType"",'') AS GRP_BaseDocType,
	COALESCE(N.""GRP_BaseDocEntry"",0) AS GRP_BaseDocEntry,
        A.*,
    	'True' as ""QtyNotRead"",
	0 as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""
FROM ""OGRP"" G LEFT JOIN A ON A.""temp"" = N.""GrpoId"" RIGHT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    	PDN1.""GrpoId"",
        PDN1.""ItmsGrpCod"",
        PDN1.""BaseType"" as ""GRP_BaseDocType"",
        PDN1.""BaseEntry"" as ""GRP_BaseDocEntry"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = {0}) and ItmsGrpCod = {1}) as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line
LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc
WHERE A.line is not null

UNION ALL 

SELECT '' as InvoiceObjType, '' as InvoiceDocNum, '' as InvoiceStatus, '' as InvoiceLineStatus, '' ""LineNum"",
'' as InvLineNum,
N.DocKey, N.""DocEntry"" as ""GRP_DocEntry"",
N.""LineNum"" as ""GRP_LineNum"",
N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
            (Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.line as ""LineId"", 
	DOD.""Name"",
	'-1' AS GRP_BaseDocType,
	 -1 AS GRP_BaseDocEntry,
    A.*,
	'False' as ""QtyNotRead"",
CASE WHEN A.rw = 1 THEN DOD.""U_Quantity"" ELSE 0 END as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""

from ""OGRP"" G RIGHT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"" ,
    PDN1.""ItmsGrpCod"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" 
WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = {0}) and ItmsGrpCod = {1}) as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
left join A on A.""temp"" =  N.""GrpoId""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line

LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc
WHERE A.line is not null
and DOD.""U_DocKey"" = '{0}'
and N.ItmsGrpCod = '{1}'", docKey.ToString(),itmsGroupCod);
            // The record set is returned without being moved, as conn.Query produced it.
            return rs;
        }

        /// <summary>
        /// The receipt is found through the DocKey of the transaction line with this lineId. In the
        /// second block the serial and batch quantity columns are counted, as in the first.
        /// </summary>
        private Recordset GetGRPOLine(int lineId)
        {
            // The query is two literals joined by +; the second holds the UNION ALL block. Every
            // {0} is the lineId, and each DocKey filter is its own subselect on @WADD_ODLN.
            const string query = @" WITH ListOfTransaction as ( 
			SELECT ""LineID"",ABS(""BaseLineNumber"") as ""Line"" FROM ""@WADD_ODLN""
			WHERE ""U_DocKey"" = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0}) and ""U_OperationCode"" in ('11', '12') and ""U_OptionalFields"" is null
			and ""LineId"" NOT IN (
			SELECT ""LineID""
			FROM ""@WADD_ODLN"" 
			WHERE ""U_DocKey"" = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0}) and ""U_OperationCode"" in ('13', '-10') and ""LineId"" not in (Select ""Line"" from ""ListOfTransaction"") ) 
), TAB(temp, barcode, qty, Used,line,type, tail) as
 (SELECT A.""LineId"" as temp, B.""U_Barcode"" as barcode, 1 as qty,A.""U_PickedQuantity"" as Used,A.""LogInstanc"" as line,'odln' as type
			FROM ""@WADD_ODLN"" A
			LEFT OUTER JOIN ""@WADD_OIGE_DATA"" B
			ON A.""U_OptionalFields"" = B.""LineID"" 
            WHERE A.""U_DocKey"" = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0}) and ""SAP_BaseDocEntry"" in ( select ""DocEntry"" from ODLN O2 where O2.""DocEntry"" in (select ""DocEntry"" from ""@WADD_OIGE"" where ""DocKey"" = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0})))  and ""U_OperationCode"" in ('11','12')and A.""U_OptionalFields"" is not null
                AND A.""LineId"" NOT IN 
                (SELECT ""LineId"" 
			    FROM ""@WADD_ODLN"" 
			    WHERE ""U_DocKey"" = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0}) and ""U_OperationCode"" ='-1' AND IFNULL(""SAP_BaseDocType"",'') = 13 AND IFNULL(""TransactionReference"",'') = 'AutoReceipt')) ,  A as(
SELECT  ROW_NUMBER() OVER (PARTITION BY ""LineId"" order by temp) AS rw, Temp.* FROM TAB as temp where type = 'odln')
SELECT DISTINCT
	N.""DocEntry"" as ""GRP_DocEntry"",
	N.""LineNum"" as ""GRP_LineNum"",
	N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
	(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.temp as OrignalLogInstname,
	A.line as ""LineId"", 
	DOD.""Name"",
	COALESCE(N.""GRP_BaseDocType"",'') AS GRP_BaseDocType,
	COALESCE(N.""GRP_BaseDocEntry"",0) AS GRP_BaseDocEntry,
	A.*,
	'True' as ""QtyNotRead"",
	0 as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""from ""OGRP"" G 
LEFT JOIN A ON A.""temp"" =  N.""GrpoId"" RIGHT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"",
    PDN1.""ItmsGrpCod"",
    PDN1.""BaseType"" as ""GRP_BaseDocType"",
    PDN1.""BaseEntry"" as ""GRP_BaseDocEntry"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0}) )) as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line
LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc
WHERE A.line is not null"

                                         + @"
UNION ALL 
SELECT '' as InvoiceObjType, '' as InvoiceDocNum, '' as InvoiceStatus, '' as InvoiceLineStatus, '' ""LineNum"",
'' as InvLineNum,
N.DocKey, N.""DocEntry"" as ""GRP_DocEntry"",
N.""LineNum"" as ""GRP_LineNum"",
N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
	(Select COUNT(SN.""LogInstanc"")
	 from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  
	from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.line as ""LineId"", 
	DOD.""Name"",
	'-1' AS GRP_BaseDocType,
	 -1 AS GRP_BaseDocEntry,
    A.*,
	'False' as ""QtyNotRead"",
	CASE WHEN A.rw = 1 THEN DOD.""U_Quantity"" ELSE 0 END as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""
from ""OGRP"" G RIGHT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"" ,
    PDN1.""ItmsGrpCod"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = (SELECT ""U_DocKey"" FROM ""@WADD_ODLN"" WHERE ""LineId"" = {0}) )) as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
left join A on A.""temp"" =  N.""GrpoId""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line
LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc
WHERE A.line is not null
";
            // The lineId fills every {0} in both blocks.
            return conn.Query(query, lineId);
        }

        /// <summary>
        /// Returns the GetGRPOLines result for lineId, moved to its first record. itemCode feeds
        /// the serial and batch validators built at the top.
        /// </summary>
        private Recordset GetGRPOLine(string itemCode, int lineId)
        {
            // The three validators are created here but never passed to
            // ValidatorContainer.Validate.
            IValidator recordCount = new RecordCountValidation(1);
            IValidator hasSerial = new HasSerialValidation(itemCode);
            IValidator hasBatch = new HasBatchValidation(itemCode);

            // lineId is handed to GetGRPOLines, which reads it as the document key.
            var grpoLines = GetGRPOLines(lineId);

            // MoveFirst puts the record set on its first row, so field reads start there.
            grpoLines.MoveFirst();
            return grpoLines;
        }

        /// <summary>
        /// Lists the receipt lines of a document whose transaction row is linked to one serial
        /// number of one item. Placeholder {0} takes lineId and fills the DocKey and GRP_DocKey
        /// slots. {1} is the encoded item code and {2} the encoded serial. Both blocks keep only
        /// rows whose LogInstanc is in the OSRN LineId values for that item and SysNumber.
        /// </summary>
        private Recordset GetGRPOLineSerial(string serial, int lineId)
        {
            // The two UNION ALL blocks follow the same split as GetGRPOLines: QtyNotRead 'True'
            // with BaseQty 0, then 'False' with BaseQty on each line's first row.
            return conn.Query(@" WITH ListOfTransaction as ( 
			SELECT ""LineID"",ABS(""BaseLineNumber"") as ""Line"" FROM ""@WADD_ODLN""
			WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('11', '12') and ""U_OptionalFields"" is null
			and ""LineId"" NOT IN (
			SELECT ""LineID""
			FROM ""@WADD_ODLN"" 
			WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('13', '-10') and ""LineId"" not in (Select ""Line"" from ""ListOfTransaction"")) 
), TAB(temp, barcode, qty, Used,line,type, tail) as
 (SELECT A.""LineId"" as temp, B.""U_Barcode"" as barcode, 1 as qty,A.""U_PickedQuantity"" as Used,A.""LogInstanc"" as line,'odln' as type
			FROM ""@WADD_ODLN"" A
			LEFT OUTER JOIN ""@WADD_OIGE_DATA"" B
			ON A.""U_OptionalFields"" = B.""LineID"" 
            WHERE A.""U_DocKey"" = '{0}' and ""SAP_BaseDocEntry"" in ( select ""DocEntry"" from ODLN O2 where O2.""DocEntry"" in (select ""DocEntry"" from ""@WADD_OIGE"" where ""DocKey"" = '{0}'))  and ""U_OperationCode"" in ('11','12')and A.""U_OptionalFields"" is not null
                   AND A.""LineId"" NOT IN (
                    SELECT ""LineId"" 
				    FROM ""@WADD_ODLN"" 
				    WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" ='-1' AND IFNULL(""SAP_BaseDocType"",'') = 13 AND IFNULL(""TransactionReference"",'') = 'AutoReceipt')) , 
A as(
SELECT  ROW_NUMBER() OVER (PARTITION BY ""LineId"" order by temp) AS rw, Temp.* FROM TAB as temp where type = 'odln')
SELECT DISTINCT
	N.""DocEntry"" as ""GRP_DocEntry"",
	N.""LineNum"" as ""GRP_LineNum"",
	N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
	(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.temp as OrignalLogInstname,
	A.line as ""LineId"", 
	DOD.""Name"",
	COALESCE(N.""GRP_BaseDocType"",'') AS GRP_BaseDocType,
	COALESCE(N.""GRP_BaseDocEntry"",0) AS GRP_BaseDocEntry,
	A.*,
	'True' as ""QtyNotRead"",
	0 as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""
from ""OGRP"" G RIGHT JOIN A ON A.""temp"" = N.""GrpoId""
LEFT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"",
    PDN1.""ItmsGrpCod"",
    PDN1.""BaseType"" as ""GRP_BaseDocType"",
    PDN1.""BaseEntry"" as ""GRP_BaseDocEntry"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = '{0}') and ItemCode = '{1}') as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""

LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line
LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc

WHERE DOD.""LogInstanc"" IN (SELECT ""LineId"" FROM ""OSRN"" WHERE ""OSRN"".""ItemCode"" = '{1}' AND ""OSRN"".""SysNumber"" = '{2}')
UNION ALL 

SELECT '' as InvoiceObjType, '' as InvoiceDocNum, '' as InvoiceStatus, '' as InvoiceLineStatus, '' ""LineNum"",
'' as InvLineNum,
N.DocKey, N.""DocEntry"" as ""GRP_DocEntry"",
N.""LineNum"" as ""GRP_LineNum"",
N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
	(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.line as ""LineId"", 
	DOD.""Name"",
	'-1' AS GRP_BaseDocType,
	 -1 AS GRP_BaseDocEntry,
    A.*,
	'False' as ""QtyNotRead"",
	CASE WHEN A.rw = 1 THEN DOD.""U_Quantity"" ELSE 0 END as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""

from ""OGRP"" G RIGHT JOIN A ON A.""temp"" =  N.""GrpoId""
LEFT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"" ,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = '{0}') and ItemCode = '{1}') as N ON A.temp = N.""GrpoId""

LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line

LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc


WHERE DOD.""LogInstanc"" IN (SELECT ""LineId"" FROM ""OSRN"" WHERE ""OSRN"".""ItemCode"" = '{1}' AND ""OSRN"".""SysNumber"" = '{2}')
", lineId, itemCode.EncodeStringForSQLQuery(), serial.EncodeStringForSQLQuery());
        }

        /// <summary>
        /// Lists the receipt lines of a document whose transaction row is linked to one batch of an
        /// item. Only rows whose LogInstanc is in the OIBT TransId values for that item and
        /// BatchNum are kept. The two UNION ALL blocks are laid out as in GetGRPOLineSerial.
        /// </summary>
        private Recordset GetGRPOLineBatch(string batch, int lineId)
        {
            // Every {0} slot is compared as the DocKey or GRP_DocKey, and the view is narrowed to
            // ItemCode = '{1}' before the batch filter runs.
            const string query = @" WITH ListOfTransaction as ( 
			SELECT ""LineID"",ABS(""BaseLineNumber"") as ""Line""
			FROM ""@WADD_ODLN"" 
			WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode""  in ('11', '12') 
			and ""U_OptionalFields""  is null
			and ""LineId"" NOT IN (
			SELECT ""LineID""
			FROM ""@WADD_ODLN"" 
			WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" in ('13', '-10') and ""LineId"" not in (Select ""Line"" from ""ListOfTransaction"")) 
), TAB(temp, barcode, qty, Used,line,type, tail) as
 (SELECT A.""LineId"" as temp, B.""U_Barcode"" as barcode, 1 as qty,A.""U_PickedQuantity"" as Used,A.""LogInstanc"" as line,'odln' as type
			FROM ""@WADD_ODLN"" A
			LEFT OUTER JOIN ""@WADD_OIGE_DATA"" B
			ON A.""U_OptionalFields"" = B.""LineID"" 
            WHERE A.""U_DocKey"" = '{0}' and ""SAP_BaseDocEntry"" in ( select ""DocEntry"" from ODLN O2 where O2.""DocEntry"" in (select ""DocEntry"" from ""@WADD_OIGE"" where ""DocKey"" = '{0}'))  and ""U_OperationCode"" in ('11','12')and A.""U_OptionalFields"" is not null
                   AND A.""LineId"" NOT IN (
                    SELECT ""LineId""
				    FROM ""@WADD_ODLN"" 
				    WHERE ""U_DocKey"" = '{0}' and ""U_OperationCode"" ='-1' AND IFNULL(""SAP_BaseDocType"",'') = 13 AND IFNULL(""TransactionReference"",'') = 'AutoReceipt')) , 
A as(
SELECT  ROW_NUMBER() OVER (PARTITION BY ""LineId"" order by temp) AS rw, Temp.* FROM TAB as temp where type = 'odln')
SELECT DISTINCT
	N.""DocEntry"" as ""GRP_DocEntry"",
	N.""LineNum"" as ""GRP_LineNum"",
	N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
	(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.temp as OrignalLogInstname,
	A.line as ""LineId"", 
	DOD.""Name"",
	COALESCE(N.""GRP_BaseDocType"",'') AS GRP_BaseDocType,
	COALESCE(N.""GRP_BaseDocEntry"",0) AS GRP_BaseDocEntry,
	A.*,
	'True' as ""QtyNotRead"",
	0 as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""
from ""OGRP"" G RIGHT JOIN A ON A.""temp"" = N.""GrpoId""
LEFT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"",
    PDN1.""ItmsGrpCod"",
    PDN1.""BaseType"" as ""GRP_BaseDocType"",
    PDN1.""BaseEntry"" as ""GRP_BaseDocEntry"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = '{0}') and ItemCode = '{1}') as N ON G.""ItmsGrpCod"" = N.""ItmsGrpCod""
LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line

LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc


WHERE DOD.""LogInstanc"" IN (SELECT ""TransId"" FROM ""OIBT"" WHERE ""OIBT"".""ItemCode"" = '{1}' AND ""OIBT"".""BatchNum"" = '{2}')
UNION ALL 

SELECT '' as InvoiceObjType, '' as InvoiceDocNum, '' as InvoiceStatus, '' as InvoiceLineStatus, '' ""LineNum"",
'' as InvLineNum,
N.DocKey, N.""DocEntry"" as ""GRP_DocEntry"",
N.""LineNum"" as ""GRP_LineNum"",
N.""ItemCode"" as ""GRP_ItemCode"",
	N.""Dscription"" as ""GRP_Dscription"",
	(Select COUNT(SN.""LogInstanc"") from SRI1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_SerialQty"",
	(select SUM(SN.""Quantity"")  from IBT1 SN Where SN.""ItemCode"" = N.""ItemCode"" and SN.""DocEntry"" = N.""DocEntry"" and SN.""LineNum"" = N.""LineNum"") as ""GRP_BatchQty"",
	N.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
	N.""GroupName"" as ""GRP_GroupName"",
	A.line as ""LineId"", 
	DOD.""Name"",
	'-1' AS GRP_BaseDocType,
	 -1 AS GRP_BaseDocEntry,
    A.*,
	'False' as ""QtyNotRead"",
	CASE WHEN A.rw = 1 THEN DOD.""U_Quantity"" ELSE 0 END as BaseQty,
    N.""GRP_Quantity"" AS ""OpenQty""

from ""OGRP"" G RIGHT JOIN A ON A.""temp"" =  N.""GrpoId""
LEFT JOIN (
	SELECT DISTINCT PDN1.""DocEntry"" as ""GRP_DocEntry"",
	PDN1.""LineNum"" as ""GRP_LineNum"",
	PDN1.""ItemCode"" as ""GRP_ItemCode"",
	PDN1.""Dscription"" as ""GRP_Dscription"",
	PDN1.""SalUnitMsr"" as ""GRP_SalUnitMsr"",
    PDN1.""GrpoId"" ,
    PDN1.""ItmsGrpCod"",
	ItemCode,
	GrpoId,
    OpenCreQty as ""GRP_Quantity""
    FROM ""WMSVOpenGRPO"" WHERE DocEntry = (select DocEntry from ""@WADD_OGRP"" where GRP_DocKey = '{0}') and ItemCode = '{1}') as N ON A.temp = N.""GrpoId""

LEFT OUTER JOIN ""@WADD_ODLN"" as DOD on DOD.""LogInstanc"" = A.line

LEFT OUTER JOIN CylaLia_BinAllocations AS cbl ON cbl.LineID = DOD.LogInstanc

WHERE DOD.""LogInstanc"" IN (SELECT ""TransId"" FROM ""OIBT"" WHERE ""OIBT"".""ItemCode"" = '{1}' AND ""OIBT"".""BatchNum"" = '{2}')";
            // The placeholders take lineId as the DocKey, then the encoded item code and batch,
            // as in GetGRPOLineSerial.
            return conn.Query(query, lineId, itemCode.EncodeStringForSQLQuery(), batch.EncodeStringForSQLQuery());
        }
        #endregion

    }
}
