/*
 * Prepares sub-line data for goods receipt lines. GetChildsLine wraps a line's existing sub-lines
 * in a "BinData" item and fills in missing highlight, line number and location values, plus a
 * formatted quantity; location comes from a matching bin allocation, or else from the line's
 * warehouse. AddNewSubLine builds one new sub-line from an incoming item and numbers it after the
 * highest existing LineId. For batch (BN) and serial (SN) types it first validates the number and
 * the required user and custom fields, then copies them onto the sub-line.
 */
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Core2.DI;
using CylaLia.Base.UDF;
using CylaLia.Base.WorkflowStepSettings;
using System.Web.Mvc;
using System;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Web.Http.Results;
using System.Collections.Generic;
using SAPbobsCOM;
using System.ServiceModel;
using System.Linq;
using System.Security.Cryptography;
using System.Transactions;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json.Linq;
using CylaLia.Connection;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base;
using Item = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using CylaLia.Core2;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        private SubBusinessItem GetChildsLine(WMSConnection conn, SubBusinessItemContainer line)
        {
            SubBusinessItem res = new SubBusinessItem
            {
                Id = "BinData"
            };
            res.Properties.AddRange(line.SubLines);
            res.Properties.ForEach(itm => {
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted"))) itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                // When WMSLineNum is absent it defaults to the sub-line's own LineId.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum"))) itm.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });
                // Unlike the neighbouring properties, DisplayQty is added without an existence
                // check, using the configured quantity number format.
                itm.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = itm.Properties["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo) });
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
                {
                    // Location comes from the first bin allocation whose LineId matches the
                    // sub-line, with its BinAbsEntry turned into a bin code; with no match the
                    // line's WhsCode is used.
                    if (line.BinAllocations.Exists(prp => prp.Properties["LineId"] == itm.Properties["LineId"]))
                    {
                        SubBusinessItemContainer binAllocation = line.BinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == itm.Properties["LineId"]);
                        itm.Properties.Add(new BusinessProperty { Name = "Location", Value = conn.BinCode(binAllocation.GetValue<int>("BinAbsEntry")) });
                    }
                    else
                    {
                        itm.Properties.Add(new BusinessProperty { Name = "Location", Value = line["WhsCode"] });
                    }
                }
            });
            return res;
        }
        private SubBusinessItemContainer AddNewSubLine(WMSConnection conn, Item to, Item from, SubBusinessItemContainer itm)
        {
            SubBusinessItemContainer res = new SubBusinessItemContainer();
            int refLine = from["WMSLineNum"];
            string itemcode = from["ItemCode"];
            string whs = from["WhsCode"];
            string type = from["Type"];
            bool binEnab = from["BinEnabled"];
            // A serial number always counts as one unit, whatever Quantity the incoming item
            // carries.
            double qty = type.Equals("SN") ? 1 : from["Quantity"];
            double qtyCatch = from["QuantityCatchWeight"];
            // The bin entry is looked up from the header's BinCode and WhsCode and written back
            // into the header as well as kept in binAbs.
            int binAbs = ((BusinessItemBase)from).Header["BinAbsEntry"] = conn.BinAbsEntry(((BusinessItemBase)from).Header.GetValue<string>("BinCode"), ((BusinessItemBase)from).Header.GetValue<string>("WhsCode"));
            string batch = ((BusinessItemBase)from).Header["DistNumber"];
            // Catch weight display applies only to catch-weight items entered in a unit other than
            // the inventory unit, compared case-insensitively; an inventory unit "KG" entered as
            // "kg" still shows Quantity.
            bool isCatchWeight = conn.IsCatchWeightItem(itemcode) && !from["UoM"].Equals(conn.GetInventoryUoM(itemcode), StringComparison.InvariantCultureIgnoreCase);
            res["Quantity"] = qty;
            res["QuantityCatchWeight"] = qtyCatch;
            res["OpenQuantity"] = 0;
            res["DisplayQty"] = res[isCatchWeight ? "QuantityCatchWeight" : "Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);
            res["DistNumber"] = batch;
            res["BinAbs"] = binAbs;
            // Bin-enabled warehouses show the bin code, others the warehouse code.
            res["Location"] = binEnab ? from["BinCode"] : whs;
            res["LineId"] = itm.SubLines.Count > 0 ? itm.SubLines.Max(prp => (int)prp["LineId"]) + 1 : 0;
            res["InDb"] = false;
			// When the PF component is installed, the Revision and RevisionDesc user fields are
			// replaced from the item's Revision and RevisionName if Revision is empty or
			// GetRevisionCode finds no code for it.
			if (conn.IsPFInstalled)
			{
				string revision = string.Empty;
				if (((BusinessItemBase)from).UserFields.Any(k => k.Name.Equals("Revision")))
				{
					revision = ((BusinessItemBase)from).UserFields["Revision"];
				}
				if(string.IsNullOrEmpty(revision)||(!string.IsNullOrEmpty(revision)&&string.IsNullOrEmpty(ControllerTools.Common.Manager.GetRevisionCode(conn, itemcode, revision))))
				{
					((BusinessItemBase)from).UserFields["Revision"] = from["Revision"];
					((BusinessItemBase)from).UserFields["RevisionDesc"] = from["RevisionName"];
				}
			}
            if (type.Equals("BN"))
            {
                // The batch number and the required batch and lot user fields are checked before
                // anything is copied to the sub-line.
                CommonTools.Manager.CheckForbiddenCharacter(batch);
                HelperUDF.Manager.CheckRequiredUDF(conn, (CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType)(UDFConfigReader.ConfigTransactionType.Batches | UDFConfigReader.ConfigTransactionType.Lot), null, ((BusinessItemBase)from).UserFields);

                // The sub-line's user fields are replaced entirely by those of the incoming item.
                res.UserFields.Clear();
                res.UserFields.AddRange(((BusinessItemBase)from).UserFields);

                CustomFieldWorkflowReader cfw = new CustomFieldWorkflowReader(conn, 0, 0);
                // Required custom fields are checked before UpdateSubLine writes them onto the new
                // sub-line.
                cfw.CheckRequiredFields(from);
                cfw.UpdateSubLine(conn, res, from);

                // Only the batch path records the batch on the target item as DocumentLastBatch.
                to["DocumentLastBatch"] = batch;
            }
            else if (type.Equals("SN"))
            {
                CommonTools.Manager.CheckForbiddenCharacter(batch);
                HelperUDF.Manager.CheckRequiredUDF(conn, (CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType)(UDFConfigReader.ConfigTransactionType.Serials | UDFConfigReader.ConfigTransactionType.SerialCatchWeight), null, ((BusinessItemBase)from).UserFields);

                res.UserFields.Clear();
                res.UserFields.AddRange(((BusinessItemBase)from).UserFields);

                // The serial path mirrors the batch path but uses the serial user field types and
                // the serial custom field item type.
                CustomFieldWorkflowReader cfw = new CustomFieldWorkflowReader(conn, 0, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.Serial);
                cfw.CheckRequiredFields(from);
                cfw.UpdateSubLine(conn, res, from);
            }
            // For types other than BN and SN, the sub-line is returned without copied user fields
            // or validation.
            return res;
        }
    }
}
