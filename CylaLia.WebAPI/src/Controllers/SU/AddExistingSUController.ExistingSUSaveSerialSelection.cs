/*
 * Handles a PUT that saves which serial numbers were picked for one item line of an existing
 * storage unit, then returns the whole updated header. It first zeroes the selected quantities on
 * the matching document line's serial rows and on the licence plate's lines for the same item. It
 * then marks each chosen serial on both sides. Finally it recomputes the document line's total
 * from its serial rows and refreshes its display text and row template.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.SU
{
    [TimeActionFilter]
    public partial class AddExistingSUController : BaseController
    {
        [HttpPut, Route("api/su/ExistingSUSaveSerialSelection")]
        public HttpResponseMessage ExistingSUSaveSerialSelection(BusinessItem header)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsConnection = Request.GetWMSConnection();

            string selectedSerials = header["CurrentItemDistNumber"];
            int WMSLineNum = header["CurrentItemWMSLineNum"];
            double selectedQty = header["CurrentItemSelectedQty"];
            string SUCode = header["SUCode"];
            string MasterSuCode = header["MasterSuCode"];
            string itemCode = header["CurrentItemItemCode"];
            // The first child row whose WMS line number matches and whose master SU code matches
            // case-insensitively is the line being edited.
            var documentLine = header.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == WMSLineNum && prp.Properties["MasterSuCode"].Equals(MasterSuCode, StringComparison.InvariantCultureIgnoreCase));

            // Everything is reset before the selection is applied, so the result is rebuilt from
            // the serial string on every call, and a serial left out this time ends at zero.
            foreach (var line in documentLine.SubLines)
                line["SelectedQty"] = 0f;

            var licencePlate = DocumentsTools.FindLicencePlate(header, MasterSuCode);
            foreach (var line in licencePlate.Childs[0].Properties.Where(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)))
            {
                line["SelectedQty"] = 0f;
                ((List<SubBusinessItemContainer>)line.SubLines)?.ForEach(k => k["SelectedQty"] = 0f);
            }

            if (!string.IsNullOrEmpty(selectedSerials))
            {
                // Serials arrive as one ';'-separated string; an entry that matches no row, such
                // as the empty one a trailing ';' yields, is skipped.
                var serialsList = selectedSerials.Split(';');
                SubBusinessItemContainer parentLine = null;
                foreach (var serial in serialsList)
                {
                    //find serial row
                    var row = documentLine.SubLines.Where(prp => prp["DistNumber"].ToString().Equals(serial, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (row == null)
                        continue;
                    row["SelectedQty"] = 1f;
                    // Prefers the licence plate line whose DistNumber equals this serial; for an
                    // empty serial the previous iteration's parentLine is kept.
                    if (!string.IsNullOrEmpty(serial))
                        parentLine = licencePlate.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                        && ((List<BusinessProperty>)prp.Properties).Exists(k => k.Name.EqualsICIC("DistNumber"))
                        && prp.Properties["DistNumber"].Equals(serial, StringComparison.InvariantCultureIgnoreCase));
                    // Falls back to the first licence plate line with the same item code, for
                    // lines that carry no DistNumber.
                    if (parentLine == null)
                        parentLine = licencePlate.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    // Adds one per serial, so on a fallback line the count accumulates: three
                    // serials landing on the same line give 3.
                    parentLine["SelectedQty"] += 1f;

                    if (parentLine.SubLines is not null)
                    {
                        // Uses the sub-line for this serial, else the first sub-line, and sets it
                        // to 1 rather than adding.
                        var subLinw = parentLine.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber", string.Empty).EqualsICIC(serial));
                        if (subLinw is null)
                            subLinw = parentLine.SubLines.FirstOrDefault();
                        if (subLinw is not null)
                            subLinw["SelectedQty"] = 1;
                    }
                }
            }
            // Example: five serial rows with two marked gives 2, and DisplayQty "2/5" when
            // Quantity is 5.
            documentLine["SelectedQty"] = documentLine.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
            documentLine["DisplayQty"] = string.Format("{0}/{1}", documentLine["SelectedQty"], documentLine["Quantity"]);

            SetRowVisualTemplate(documentLine);

            response.Content = new ObjectContent<BusinessItem>(header, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
