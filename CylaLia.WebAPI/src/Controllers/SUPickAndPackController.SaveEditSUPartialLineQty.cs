/*
 * Two PUT endpoints edit or revert the selected quantity of one sales-unit line in a business item
 * held in the session. Saving takes the item from the request body or, failing that, from the
 * session by biUID, checks the new quantity against the line's Quantity, may divert batch-managed
 * lines into a serialization workflow, runs the save-row checkpoint validation and stores the item
 * back in the session under its WorkflowID. Cancelling restores SelectedQty from BeforeSelectedQty
 * when that value exists.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Tools.Documents;
using CylaLia.Base.Serialization;

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// Controller for Pick And Pack- Sales Units
    /// </summary>
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class SUPickAndPackController : BaseController
    {
        /// <summary>
        /// Edit Sales Unit Line Quantity
        /// </summary>
        /// <remarks>
        /// <code>
        /// //Request
        /// {
        ///	"BusinessItems": {
        ///		"BusinessItem": [{
        ///				"Header": {
        ///					"WMSLineNum": 0,
        ///					"TransactionWMS":"UpdateSUTransaction",
        ///					"BaseTransactionWMS": "PickSUTransaction"
        ///                 
        ///				}
        ///			}
        ///		]
        ///	}
        /// }
        /// </br>
        /// //Response 
        /// </code>
        /// </remarks>
        /// <param name="items">Business items containing business item with changed quantity line and business item session</param>
        /// <param name="biUID">Business item session</param>
        /// <param name="qty">Quantity</param>
        [HttpPut, Route("api/supickandpack/partialsu/saveeditqty")]
        public HttpResponseMessage SaveEditSUPartialLineQty([System.Web.Http.FromBody]BusinessItemPlaceholder items, [FromUri]string biUID, [FromUri]double qty)
        {
            BusinessItem bi = items.BusinessItems[0];
            // A second item in the body takes precedence; with only one item, ElementAtOrDefault
            // yields null and the session copy keyed by biUID is used.
            BusinessItem currentBI = items.BusinessItems.ElementAtOrDefault(1) ?? Session.Get<BusinessItem>(biUID);
            int wmsLineNum = currentBI["WMSLineNum"];

            // The line is matched by its WMSLineNum value within the first child, not by its
            // position in the list.
            SubBusinessItemContainer subBusinessItem
                = currentBI.Childs[0].Properties
                .FirstOrDefault(ln => ln["WMSLineNum"] == wmsLineNum);
            double maxQty = subBusinessItem.GetValue<double>("Quantity");
            // Accepted range is 0 < qty <= Quantity: with Quantity 5, qty 5 passes, while 5.5 and
            // 0 are rejected. The upper bound is checked first.
            if (maxQty < qty)
                throw new Exception(Translator.Translate("Quantity cannot be greater than") + $": {maxQty}");
            if (qty <= 0)
                throw new Exception(Translator.Translate("Quanity must be greater than zero"));

            // The header quantity is set before the serialization branch, so a workflow started
            // below sees the new value.
            currentBI["Quantity"] = qty;

            #region BACTH SERIAL
            dynamic subSU = subBusinessItem["ManageType"];
            // Only batch-managed ("B") lines with serialization enabled and no serialization data
            // selected yet take this branch. It returns the workflow early, skipping the
            // SelectedQty update, the validation and the session save.
            if (subSU.Equals("B", StringComparison.InvariantCultureIgnoreCase) &&
                (currentBI.Header.GetValue<bool>("SerializationEnabled") &&
                 !currentBI.Header.GetValue<bool>("SerializationDataSelected")))
            {
                try
                {
                    Workflow wf = SerializationTool.GetStandardSerializationWorkflow(this, currentBI);
                    return ResponseTools.GetWorkflowResponse(wf);
                }
                catch
                {
                    // If the workflow cannot be built, serialization is switched off on the header
                    // and the save continues. Later calls on this item then skip the branch.
                    currentBI.Header["SerializationEnabled"] = false;
                }
            }

            #endregion BATCH SERIAL

            subBusinessItem.Properties["SelectedQty"] = qty;

            // Serials gathered in a child with Id "Serials" are appended to the line's
            // SerialNumbers. AddRange keeps the entries already there.
            SubBusinessItem localSerial =
                currentBI.Childs.FirstOrDefault(c => c.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase));
            if (localSerial != null)
                subBusinessItem.SerialNumbers.AddRange(localSerial.Properties);

            currentBI["EditBatchQty"] = false;

            BusinessItem checkPointBusinessItem = new BusinessItem();

            // Only UpdateSUTransaction requests get a checkpoint header. It carries the pick order
            // DocEntry (default 0) and ParentWMSLineNum (default -1). For other transactions, an
            // empty item is passed.
            if (bi.GetValue<TransactionWMS>("TransactionWMS") == TransactionWMS.UpdateSUTransaction)
            {
                BusinessProperties headerProperties = new BusinessProperties();
                headerProperties.Add(new BusinessProperty
                {
                    Name = "PickOrderDocEntry",
                    Value = bi.GetValue<int>("DocEntry", 0)
                });
                headerProperties.Add(new BusinessProperty { Name = "LineNum", Value = currentBI.GetValue<int>("ParentWMSLineNum", -1) });
                checkPointBusinessItem.Header = headerProperties;
            }

            // The transaction type comes from the session item, not from the request item.
            CheckPointValidationManager.Manager.ExecuteValidation(
               Connection,
               Request,
               (TransactionWMS)currentBI["TransactionWMS"],
               CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.OnSaveRowInTransaction,
               currentBI,
               checkPointBusinessItem,
               subBusinessItem
            );

            // The item is stored under its WorkflowID, which is not necessarily the biUID it was
            // loaded with.
            Session.Set(currentBI.WorkflowID, currentBI);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(currentBI, new JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// Cancel edit Sales Unit Line Quantity
        /// </summary>
        /// <remarks>
        /// <code>
        /// //Request
        /// {
        ///	"BusinessItems": {
        ///		"BusinessItem": [{
        ///				"Header": {
        ///					"WMSLineNum": 0
        ///				}
        ///			}
        ///		]
        ///	}
        /// }
        /// </br>
        /// //Response 
        /// </code>
        /// </remarks>
        /// <param name="bi">Business item</param>
        /// <param name="biUID">Business item session</param>
        [HttpPut, Route("api/supickandpack/partialsu/canceleditqty")]
        public IHttpActionResult CancelEditSUPartialLineQty([System.Web.Http.FromBody]BusinessItem bi, [FromUri]string biUID)
        {
            bi = bi ?? Session.Get<BusinessItem>(biUID);
            bi["EditBatchQty"] = false;
            var props = bi.Childs[0].Properties;
            // Here the line is taken by position, using WMSLineNum as the list index, which
            // differs from the value match used when saving.
            SubBusinessItemContainer subBusinessItem = props[(int)bi.Header["WMSLineNum"]];
            // Without a BeforeSelectedQty entry, nothing is restored and the session is not
            // updated. EditBatchQty is then cleared only on the returned item.
            if (subBusinessItem.Properties.Exists(k => k.Name.EqualsICIC("BeforeSelectedQty")))
            {
                subBusinessItem["SelectedQty"] = subBusinessItem["BeforeSelectedQty"];
                subBusinessItem.Properties.RemoveAll(k => k.Name.EqualsICIC("BeforeSelectedQty"));
                Session.Set(bi.WorkflowID, bi);
            }

            return Content(HttpStatusCode.OK, bi);
        }
    }
}
