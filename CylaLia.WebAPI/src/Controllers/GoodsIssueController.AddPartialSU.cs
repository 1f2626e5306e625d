/*
 * Adds the content of a storage unit to a goods issue document, which arrives as `parent`, and
 * returns the changed document. The picked unit is read from the session by `biUid`, and its
 * selected quantities are copied onto the unit loaded through `SUManager`. A line whose selected
 * quantity differs from its quantity makes the pick partial. A partial pick copies only the
 * selected quantities into item lines. A full pick either spreads the whole content into item
 * lines or adds the unit as one line, depending on a configuration flag. In every case the unit is
 * then attached to `parent`, and the matching item lines get the unit code, extra fields and a
 * quantity refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Enums;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : CylaLia.Base.BaseController
    {
		[HttpGet]
		[HttpPut]
		[Route("api/goodsIssue/au/addsu")]
		public IHttpActionResult AddPartialSUToDocument(BusinessItem parent, string biUid, string suAction = "", bool entireSU = false)
		{
			// The session entry must exist, and its first sub item holds the lines with
			// `SelectedQty` and `WMSLineNum`.
			BusinessItem child = Session.Get<BusinessItem>(biUid);
			// Unless the whole unit is requested, at least one selected quantity must be positive.
			// Otherwise an error is returned before `parent` is touched.
			if (!entireSU && !child.Childs[0].Properties.Any(pr => pr["SelectedQty"] > 0))
			{
				return ResponseMessage(ResponseTools.GetErrorResponse("There must be at least one item with quantity greater than 0."));
			}

			// Creates the first sub item when the list is empty, so later lookups on
			// `parent.Childs[0]` have a line list to search and extend.
			if (parent.Childs != null && parent.Childs.Count == 0)
			{
				parent.Childs.Add(new SubBusinessItem());
			}

			var manager = new CylaLia.Base.SU.SUManager(Connection);
			var su = manager.GetSU(child.Header.GetValue<string>("SUCode"));
			su.WorkflowID = child.WorkflowID;
			var tool = new CylaLia.Base.SU.SUTools();
			tool.Connection = this.Connection;

			// Stays true unless a unit line's selected quantity differs from its quantity. When
			// `entireSU` is true the loop is skipped, so the full-pick path is taken.
			bool isClosedSU = true;
			int lineId = 0;

			if (!entireSU)
			{
                foreach (SubBusinessItemContainer line in su.Childs[0].Properties)
                {
                    // lineId is a running count over every subline of every unit line and is
                    // matched against WMSLineNum. For example, lines with 2 and 1 sublines use ids
                    // 0, 1 and 2. The lookup happens once per subline, with that subline's id.
                    foreach (var wmsSubLine in line.SubLines)
                    {
                        // A subline with no matching `WMSLineNum` gets 0 and no serial numbers.
                        SubBusinessItemContainer childLine = child.Childs[0].Properties.FirstOrDefault(sbi => sbi.GetValue<int>("WMSLineNum") == lineId);
                        double? pickQty = childLine?.Properties.GetValue<double>("SelectedQty");
                        wmsSubLine["SelectedQty"] = pickQty ?? 0;
                        if (childLine != null)
                        {
                            wmsSubLine.SerialNumbers.AddRange(childLine.SerialNumbers);
                        }
                        lineId++;
                    }
                    // For example, sublines with 3 and 2 give 5. If the line's `Quantity` is 6,
                    // the unit is no longer closed.
                    line["SelectedQty"] = line.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
                    if (line["Quantity"] != line["SelectedQty"]) isClosedSU = false;
                }
			}

			if (!isClosedSU)
			{
				su["SUAction"] = (int)GoodsIssueSUActionsEnum.acPartiallyPicked + "";
				// Only lines with something picked reach the document.
				foreach (var ln in su.Childs[0].Properties.Where(ln => ln["SelectedQty"] > 0))
				{
					// The clone serves as a template: its first subline, carrying the picked
					// quantity and the unit code, is moved into the document line.
					SubBusinessItemContainer addLine = ln.Clone() as SubBusinessItemContainer;
					addLine["Quantity"] = ln["SelectedQty"];
					addLine["LineId"] = -2;
					addLine["BinAbsEntry"] = su["BinAbs"];
					addLine["SelectedQty"] = 0;
					addLine.SubLines[0]["Quantity"] = ln["SelectedQty"];
					addLine.SubLines[0]["SelectedQty"] = 0;
					addLine.SubLines[0]["SUCode"] = su.Header.GetValue<string>("SUCode");
					addLine["UoM"] = "";
					// Lines are matched by item code, ignoring case, so picks of the same item
					// from several units add up on one document line. A new line is created when
					// none matches.
					SubBusinessItemContainer existingLine = parent.Childs[0].Properties.FirstOrDefault(l => l["ItemCode"].Equals(ln["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
					if (existingLine == null)
					{
						existingLine = CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(parent.Childs[0], ln["ItemCode"], ln["ItemCode"], su["WhsCode"], su["WhsCode"], "", "1", "KG", "IT", -1, -1, 0, 0, 1, "", "1", ln["ManageType"]);
					}
					existingLine["SUCode"] = su.Header.GetValue<string>("SUCode");
					// For example, an existing quantity of 4 plus a selection of 3 gives 7.
					existingLine["Quantity"] += ln["SelectedQty"];
					existingLine.SubLines.Add(addLine.SubLines[0]);
					// This is the index of the subline just added, so a third subline gives 2. The
					// same number is set on the line, the subline and the bin allocation so they
					// refer to each other.
					int lineNum = existingLine.SubLines.Count - 1;
					existingLine["LineId"] = lineNum;
					existingLine.SubLines.LastOrDefault()["LineId"] = lineNum;
					// A bin allocation is made only when the unit has a non-zero bin entry.
					if (su["BinAbs"] != 0)
					{
						var bin = new SubBusinessItemContainer();
						bin["BinAbsEntry"] = su["BinAbs"];
						bin["Quantity"] = ln["SelectedQty"];
						bin["LineId"] = lineNum;
						existingLine.BinAllocations.Add(bin);
					}

					//ExtraFields
					CylaLia.Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(CylaLia.Tools.Documents.TransactionWMS.GoodsIssue, parent, existingLine, Connection, null);

					// Recomputes the line's quantity property after its quantity has changed.
					var qty = new CylaLia.WebAPI.Model.Helper.HelperQty(parent, existingLine.Properties, Connection, ln["ItemCode"], -1);
					qty.SetQuantityProperty();

					// The after-add-line checkpoint runs once for each line copied from the unit.
					CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager
						.ExecuteValidation(Connection, Request, (CylaLia.Tools.Documents.TransactionWMS)parent["TransactionWMS"], CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.cpAfterAddLine, parent, su);
				}
			}
			else
			{
				// When this flag is off, a fully picked unit is added as a single line rather than
				// as item lines.
				bool suTakeContentWhenAddSUToAnotherSU = CustomConfiguration.ReadBoolValue("SUTakeContentWhenAddSUToAnotherSU");
				su["SUFullyPicked"] = true;
				if (suTakeContentWhenAddSUToAnotherSU)
				{
					su["SUAction"] = (int)GoodsIssueSUActionsEnum.acFullyPicked + "";
					foreach (var ln in su.Childs[0].Properties)
					{
						// Empty unit lines are skipped. This path adds the full `Quantity`, not
						// `SelectedQty`.
						if (ln["Quantity"] == 0)
						{
							continue;
						}
						SubBusinessItemContainer addLine = ln.Clone() as SubBusinessItemContainer;
						addLine["LineId"] = -2;
						addLine["BinAbsEntry"] = su["BinAbs"];
						SubBusinessItemContainer existingLine = parent.Childs[0].Properties.FirstOrDefault(l => l["ItemCode"].Equals(ln["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
						if (existingLine == null)
						{
							existingLine = CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(parent.Childs[0], ln["ItemCode"], ln["ItemCode"], su["WhsCode"], su["WhsCode"], "", "1", "KG", "IT", -1, -1, 0, 0, 1, "", "1", ln["ManageType"]);
						}
						existingLine["SUCode"] = su.Header.GetValue<string>("SUCode");
						existingLine["Quantity"] += ln["Quantity"];
						existingLine.SubLines.Add(addLine.SubLines[0]);
						int lineNum = existingLine.SubLines.Count - 1;
						existingLine["LineId"] = lineNum;
						if (su["BinAbs"] != 0)
						{
							var bin = new SubBusinessItemContainer();
							bin["BinAbsEntry"] = su["BinAbs"];
							bin["Quantity"] = ln["Quantity"];
							bin["LineId"] = lineNum;
							existingLine.BinAllocations.Add(bin);
						}

						//ExtraFields
						CylaLia.Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(CylaLia.Tools.Documents.TransactionWMS.GoodsIssue, parent, existingLine, Connection, null);

						var qty = new CylaLia.WebAPI.Model.Helper.HelperQty(parent, existingLine.Properties, Connection, ln["ItemCode"], -1);
						qty.SetQuantityProperty();

						CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager
							.ExecuteValidation(Connection, Request, (CylaLia.Tools.Documents.TransactionWMS)parent["TransactionWMS"], CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.cpAfterAddLine, parent, su);
					}
				}
				else
				{
					su["SUAction"] = (int)GoodsIssueSUActionsEnum.acAddedSU + "";

					// The unit becomes one document line keyed by its unit code, with the item
					// code of its first line and the customer code from `parent`.
					var businessItemLine = CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(parent.Childs[0], su["SUCode"], su.Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"], su["WhsCode"],
						parent["CardCode"],
						"1", "STU", "SU", -1, -1, 1, 0, 1, "", "1");

					// This path runs the after-add-SU checkpoint instead of the per-line one.
					CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager
						.ExecuteValidation(Connection, Request, (CylaLia.Tools.Documents.TransactionWMS)parent["TransactionWMS"], CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.cpAfterAddSU, parent, su);
				}
			}

			// Runs in every path, after the lines have been built.
			CylaLia.Base.Tools.BusinessItemTools.AddSUToParent(parent, su);

			// Each unit line whose item code appears in the document marks that line with the unit
			// code and refreshes its extra fields and quantity. Items with no document line are
			// skipped.
			foreach (SubBusinessItemContainer childSU in su.Childs[0].Properties)
			{
				SubBusinessItemContainer line = parent.Childs[0].Properties.FirstOrDefault(l => l["ItemCode"].Equals(childSU["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
				if (line == null) continue;
				line["SUCode"] = su["SUCode"];

				//ExtraFields
				CylaLia.Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(CylaLia.Tools.Documents.TransactionWMS.GoodsIssue, parent, line, Connection, null);

				var qty = new CylaLia.WebAPI.Model.Helper.HelperQty(parent, line.Properties, Connection, childSU["ItemCode"], -1);
				qty.SetQuantityProperty();
			}

			// Returns the changed document with status 200. Nothing is saved here.
			return Content(System.Net.HttpStatusCode.OK, parent);
		}

	}
}
