/*
 * Two PUT endpoints toggle the selection of rows in an existing-SU document and send the updated
 * BusinessItem back as JSON. Each one first checks, using IsAllInLineSelected, whether the target
 * rows are already fully selected, and then calls SelectAllInLine with either SELECT or UNSELECT.
 * After that, if an SU code is set, it finds the licence plate for that code and refreshes the
 * displayed SU content.
 */
using System;

using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using System.Linq;
using CylaLia.Base;
using CylaLia.WebAPI.Tools;

using CylaLia.Base.Enums;
namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : BaseController
    {
        [HttpPut, Route("api/su/ExistingSUSelectAllInLine")]
        public HttpResponseMessage ExistingSUSelectAllInLine(BusinessItem value, int WMSLineNum = -1, string MasterSuCode = "")
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // The line is identified by its WMSLineNum and its MasterSuCode together, and the
            // MasterSuCode match ignores case.
            var skip = value.Childs[0].Properties.FirstOrDefault(pr => (pr.Properties["WMSLineNum"] == WMSLineNum) && (pr.Properties["MasterSuCode"].Equals(MasterSuCode, StringComparison.InvariantCultureIgnoreCase)));
            LineSelectionModeEnum mode = LineSelectionModeEnum.SELECT;
            // The action toggles: a line that is already fully selected becomes unselected, and
            // anything else becomes fully selected.
            bool isAllSelected = IsAllInLineSelected(value, skip);
            if (isAllSelected)
                mode = LineSelectionModeEnum.UNSELECT;
            SelectAllInLine(value, skip, mode);
            string selectedSU = value["SUCode"];
            if (!String.IsNullOrEmpty(selectedSU))
            {
                LicensePlate lp = DocumentsTools.FindLicencePlate(value, selectedSU);
                PrepareSUContentForDisplay(value, lp);
            }

            result.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut, Route("api/su/ExistingSUDetailSelectAllLines")]
        public HttpResponseMessage ExistingSUDetailSelectAllLines(BusinessItem value)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            LineSelectionModeEnum mode = LineSelectionModeEnum.SELECT;
            // UNSELECT applies only if every line is fully selected. With one full line and one
            // partial line, both get SELECT.
            bool isAllAllSelected = true;
            foreach (var skip in value.Childs[0].Properties)
            {
                bool isAllSelected = IsAllInLineSelected(value, skip);
                if (!isAllSelected)
                    isAllAllSelected = false;
            }
            if (isAllAllSelected)
                mode = LineSelectionModeEnum.UNSELECT;

            // This second pass runs after the mode is decided, so every line gets the same mode.
            foreach (var skip in value.Childs[0].Properties)
            {
                SelectAllInLine(value, skip, mode);
            }

            // Unlike the single-line endpoint, this one throws when no SU code is set.
            string selectedSU = value.GetValue("SUCode", null as string);
            if (!String.IsNullOrEmpty(selectedSU))
            {
                LicensePlate lp = DocumentsTools.FindLicencePlate(value, selectedSU);
                PrepareSUContentForDisplay(value, lp);
            }
            else
                throw new Exception("SU not found");

            result.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
