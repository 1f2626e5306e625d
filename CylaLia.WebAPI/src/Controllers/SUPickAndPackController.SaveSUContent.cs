/*
 * Handles two pick-and-pack requests. SaveSUContent takes a parent document and a child storage
 * unit from the session by uid. For an SU child it adds or replaces the unit in the parent's
 * license plates, and adds a unit line when the unit is new. It then recomputes matching item
 * quantities, runs SaveTree checkpoint validation and returns display data. PrintSU finds the
 * unit's DocEntry by its code, prints it and echoes the posted item.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

using CylaLia.WebAPI.Tools;
using OpenNETCF.IoC;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/supickandpack/savecontent")]
        public IHttpActionResult SaveSUContent(BusinessItem bi, string parentUid, string biUid)
        {
            //Retrieve using uid
            BusinessItem parentBusinessItem = Session.Get<BusinessItem>(parentUid);
            BusinessItem childBusinessItem = Session.Get<BusinessItem>(biUid);


            // Only an SU item (compared ignoring case) changes the license plates; any other type
            // goes straight to quantity recalculation.
            if (childBusinessItem["DocumentType"].ToString().Equals("SU", StringComparison.InvariantCultureIgnoreCase))
            {
                childBusinessItem["Save"] = true; //set that we want save


                // Units are matched by Code ignoring case, and the first match wins.
                var existingSU = parentBusinessItem.LicensePlates.FirstOrDefault(su => su["Code"].Equals(childBusinessItem["Code"], StringComparison.InvariantCultureIgnoreCase));

                if (existingSU == null)
                {
                    parentBusinessItem.LicensePlates.Add(new LicensePlate(childBusinessItem));

                    SubBusinessItem firstSubBusinessItem = null;
                    // Makes sure Childs[0] exists, because new unit lines always go into the
                    // parent's first sub-item.
                    if (parentBusinessItem.Childs.Count == 0)
                        parentBusinessItem.Childs.Add(new SubBusinessItem());

                    firstSubBusinessItem = parentBusinessItem.Childs[0];

                    string cardCode = "";
                    // CardCode is read only when the header has it; otherwise an empty string is
                    // passed.
                    if (childBusinessItem.Header.Where(pr => pr.Name.Equals("CardCode", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)//CUSTOMER KEPT ON SU
                        cardCode = childBusinessItem["CardCode"];

                    CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(firstSubBusinessItem, childBusinessItem["SUCode"], childBusinessItem.Childs[0].Properties[0]["ItemCode"], childBusinessItem["WhsCode"], childBusinessItem["WhsCode"],
                                 cardCode, "1", "STU", "SU", -1, -1, 1, -1, 1, "0", "1");
                    // Runs after the new line is added, so the added line is included when the
                    // parent's DocEntry is applied.
                    SUPickAndPackTools.SetUnitLinesAbsID(parentBusinessItem, parentBusinessItem.Header.GetValue<int>("DocEntry"));

                }
                else
                {
                    // An existing unit is replaced rather than merged: the old plate is removed
                    // and a new one is built from the child.
                    parentBusinessItem.LicensePlates.Remove(existingSU);
                    parentBusinessItem.LicensePlates.Add(new LicensePlate(childBusinessItem));

                }
            }

            //CONTENT ITEM
            var linicesPlates = parentBusinessItem.LicensePlates.Where(su => su.Header.Where(pr => pr.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)).Count() == 0).ToList(); ;
            // Childs[0] of the child must exist here, for SU and non-SU items alike.
            foreach (var property in childBusinessItem.Childs[0].Properties)
            {
                // Each child item is matched by ItemCode, ignoring case, to a line of the parent's
                // first sub-item; items with no match are skipped.
                var basePropert = parentBusinessItem.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(property.Properties["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                if (basePropert != null)
                {
                    // Quantities count only license plates with no SUAction header property, as
                    // filtered above.
                    HelperQty helperQty = new HelperQty(parentBusinessItem, basePropert.Properties, Connection, basePropert["ItemCode"], -1, linicesPlates);
                    helperQty.SetQuantityProperty();
                }
            }

            // Runs after quantities are set, so the validation sees the updated parent alongside
            // the child.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, this.Request, (CylaLia.Tools.Documents.TransactionWMS)(parentBusinessItem["TransactionWMS"]), CheckPointTypeEnum.SaveTree,
                parentBusinessItem, childBusinessItem);


            parentBusinessItem = SUPickAndPackTools.GetDisplayData(parentBusinessItem, null);
            return Content(HttpStatusCode.OK, parentBusinessItem);
        }

        [HttpPut]
        [Route("api/supickandpack/printsu", Name = "printsu3")]
        public HttpResponseMessage PrintSU([FromBody]BusinessItem baseSU, string printerName)
        {
            var connection = this.Connection;
            string code = baseSU.Header["SUCode"];
            // Single quotes in the code are doubled for the SQL literal, and a null code searches
            // for an empty string.
            var entry = connection.ExecuteScalar<int>($@"SELECT ""DocEntry"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{(code ?? "").Replace("'", "''")}' ");
            Printer printer = new Printer(DocumentType.StorageUnit, connection, printerName, false, PrinterDataType.Business);
            printer.PrintAfterAddDoc(entry, "", 1,true);

            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // The body is the posted item serialized again, not data read back after printing.
            result.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(baseSU));
            return result;
        }
    }
}
