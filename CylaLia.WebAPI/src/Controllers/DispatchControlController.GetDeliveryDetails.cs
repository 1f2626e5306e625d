/*
 * Handles an HTTP PUT that loads a delivery note by docEntry and returns the posted BusinessItem,
 * now carrying the note's lines still to be checked in dispatch control, as JSON. Lines already
 * stored as 'Line' rows in @CT_WMS_OVDA are skipped. Each remaining line goes into one "Items"
 * sub-item, where DispatchControl.Manager fills its details and quantity, then its first location
 * and extra fields are added. After the loop the sub-item replaces all existing children and
 * quantities are recalculated.
 */
#region Using

using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using Hangfire;
using Hangfire.Client;
using Hangfire.States;
using Hangfire.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.ModelBinding;

using System.Web.UI;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Tools.CustomConfig;


#endregion
namespace CylaLia.WebAPI.Controllers
{
    public partial class DispatchControlController : BaseController
    {          
        [Route("api/dispatchcontrol/deliverydetails/{docEntry}")]
        [HttpPut]
        public HttpResponseMessage GetDeliveryDetails([FromBody] BusinessItem value, int docEntry = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            var transaction = BusinessItemTools.GetTransactionWMS(value);

            Documents orderdoc = connection.Company.GetBusinessObject(BoObjectTypes.oDeliveryNotes);
            orderdoc.GetByKey(docEntry);
            Document_Lines lines = orderdoc.Lines;
            int totalCount = 0;

            // Line numbers already recorded for this delivery; each loop pass compares the current
            // LineNum as a string against the U_LineNum of these rows.
            List<SimpleBusinessItem> alreadyInLines = Connection.ExecuteList(
                string.Format("select \"U_LineNum\" from \"@CT_WMS_OVDA\" where \"U_DocBaseEntry\" = N'{0}' and \"U_Type\" = 'Line' ", docEntry),
                ref totalCount);

            bool showVda;

            string customer = orderdoc.CardCode;

            // VDA checking applies if the customer is configured for part-number verification or
            // if verification is switched on for all business partners.
            showVda = VDATool.DispachControlVerifyPartNumbersCardCodes(CustomConfiguration, customer)
                || CustomConfiguration.ReadBoolValue("DispatchControlVerificationAllBusinessPartners");
            value["CardCode"] = customer;
            // The client is told to show VDA only when checking applies and the first-item-in-SU
            // setting is also on.
            value["ShowVDA"] = showVda && CustomConfiguration.ReadBoolValue("DispatchControlVerifyBPPartNumberForFirstItemInSU");
            value["ShowPackageNumber"] = VDATool.DispachControlSUPackageNumberValidationEnabled(CustomConfiguration, customer);

            var subBusiness = new SubBusinessItem { Id = "Items" };

            // Created once before the loop, so its BinEnabled calls serve every line.
            BinEnabledCached BinEnabledCached = new BinEnabledCached();

            for (var i = 0; i < lines.Count; i++)
            {
                lines.SetCurrentLine(i);
                // For example, LineNum 3 is skipped when a row holds U_LineNum "3".
                if (alreadyInLines.Exists(prp => prp.Header["U_LineNum"] == lines.LineNum.ToString()))
                {
                    continue;
                }

                // With the setting on and VDA checking active, a line is dropped unless OSCN holds
                // exactly one row for its item and this customer; zero or several rows both skip
                // it. Single quotes are doubled so the values stay inside their SQL literals.
                if (CustomConfiguration.ReadBoolValue("DispatchControlDontCheckItemWhenPackageNumberNotFilledUp")
                    && showVda && !(connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OSCN\" WHERE \"ItemCode\" = '{0}' AND \"CardCode\" = '{1}' ",
                    lines.ItemCode?.Replace("'", "''"), customer?.Replace("'", "''"))) == 1))
                    continue;

                // The order reference is read from ORDR through the line's BaseEntry. A quantity
                // of 5 yields the strings "5/0" and "0/5".
                BusinessItemTools.AddLineToBusinessItem(subBusiness,
                                        lines.ItemCode,
                                        lines.ItemDescription,
                                        lines.WarehouseCode,
                                        connection.ExecuteScalar<string>(string.Format("SELECT \"NumAtCard\" FROM \"ORDR\" WHERE \"DocEntry\" = {0}", lines.BaseEntry)),
                                        orderdoc.CardCode,
                                        lines.Quantity + "/" + 0,
                                        lines.UoMCode,
                                        "IT",
                                        lines.DocEntry,
                                        lines.LineNum,
                                        lines.Quantity, 0, lines.Quantity, "0/" + lines.Quantity, "0", "");

                // AddLineToBusinessItem appends, so the last property is the line just added.
                var selectedLine = subBusiness.Properties.Last();
                DispatchControl.Manager.FillLineDetails(connection, CustomConfiguration, lines, selectedLine, docEntry);

                // Quantity is the sum of the sub-line quantities plus the quantity already checked
                // in SU. For example, sub-lines of 2 and 3 with 1 already checked give 6.
                selectedLine["Quantity"] = selectedLine.SubLines.Sum(prp => (double)prp.Properties["Quantity"]) + DispatchControl.Manager.GetSumCheckQtyForItemInSU(connection, CustomConfiguration, docEntry, lines.LineNum, selectedLine.Properties["ItemCode"]);
                selectedLine["DisplayQty"] = selectedLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                BusinessItemTools.AddFirstLocationProperty(transaction, selectedLine, connection, selectedLine.Properties["ItemCode"], selectedLine.Properties["WhsCode"], BinEnabledCached.BinEnabled(connection, selectedLine.Properties["WhsCode"]));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(CylaLia.Tools.Documents.TransactionWMS.DispatchControl, value, selectedLine, connection);
            }
            ((IDisposable)orderdoc).Dispose();

            // Clearing first leaves the "Items" sub-item as the only child.
            value.Childs.Clear();
            value.Childs.Add(subBusiness);
            // Runs after the children are attached, because it works on value.
            DispatchControl.Manager.RecalculationQuantity(connection, CustomConfiguration, value, docEntry);
            

            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }
       
       

    }
}
