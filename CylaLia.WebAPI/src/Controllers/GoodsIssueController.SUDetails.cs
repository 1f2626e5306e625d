/*
 * Loads a storage unit by its code and builds a new business item from it, with one row for each
 * sub line of the unit's first child. It marks those sub lines on the loaded unit, tags both
 * objects with the workflow id, and stores the new item in the session under that id.
 */
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.WebAPI.Model.TimeActionFilter;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class GoodsIssueController : BaseController
    {
        #region SSCC

        private BusinessItem SUDetails(BusinessItem bi, string suCode, string biUid, string parentUid = "", string suAction = "")
        {
            LicensePlate su = null;
            SUManager suManager = new SUManager(Connection);
            su = (LicensePlate)suManager.GetSU(suCode, false, false);
            BusinessItem newBi = new BusinessItem();
            newBi.Childs.Add(new SubBusinessItem());
            newBi.Header.AddRange(su.Header);
            int subLineID = 0;
            // Only the first child of the loaded unit is read, so sub lines held in any other
            // child get no rows.
            foreach (var line in su.Childs[0].Properties)
            {
                foreach (var subLine in line.SubLines)
                {
                    // Each sub line gets a row that copies every property of its parent line, so a
                    // line with three sub lines yields three rows with the same line values but
                    // different DistNumber.
                    var toAdd = new SubBusinessItemContainer() { Properties = new BusinessProperties(line.Properties.Select(p => new BusinessProperty() { Name = p.Name, Value = p.Value, DataType = p.DataType, FormatString = p.FormatString, Required = p.Required })) };
                    newBi.Childs[0].Properties.Add(toAdd);
                    toAdd.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = subLine.Properties["DistNumber"] });
                    toAdd.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = false });
                    toAdd.Properties.Add(new BusinessProperty() { Name = "WhsCode", Value = su["WhsCode"] });
                    toAdd.Properties.Add(new BusinessProperty() { Name = "SelectedQty", Value = 0 });
                    toAdd.Properties.Add(new BusinessProperty() { Name = "Selected", Value = Translator.Translate("Selected") });
                    // Rows are numbered from 0 and sub lines from 1. For example, the first sub
                    // line gets WMSLineNum 0 and SubLineID 1, and the second gets 1 and 2.
                    toAdd["WMSLineNum"] = subLineID;
                    subLineID += 1;
                    subLine.Properties.Add(new BusinessProperty() { Name = "SubLineID", Value = subLineID });
                }
            }
            su.WorkflowID = biUid;
            newBi.WorkflowID = biUid;
            newBi["SUAction"] = suAction;
            su["suAction"] = suAction;
            newBi["EditBatchQty"] = false;
            su["EditBatchQty"] = false;
            // A null bi, or one whose header has no ParentWMSLineNum (matched case-insensitively),
            // gets -1.
            if (bi != null && bi.Header.Count((pr) => pr.Name.Equals("ParentWMSLineNum", StringComparison.InvariantCultureIgnoreCase)) > 0)
                newBi["ParentWMSLineNum"] = bi["ParentWMSLineNum"];
            else
                newBi["ParentWMSLineNum"] = -1;
            if (!string.IsNullOrEmpty(parentUid))
            {
                newBi["WorkflowParentID"] = parentUid;
            }
            // Storing under biUid replaces any item already held under that key.
            Session.Set<BusinessItem>(biUid, newBi);
            return newBi;
        }

        #endregion
    }
}
