/*
 * Handles the PUT actions of storage-unit disassembly: moving a quantity from a source line to a
 * target line, switching the ShowTargetItems flag, and choosing between release to stock and a new
 * SU. Each action changes the business item the client posted, in memory, and sends it back as
 * JSON; no data is read or written elsewhere. The pick action takes two items: the first holds
 * source lines in its first child and target lines in its second, and the second carries the
 * requested quantity and line number in its header.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Controllers;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers {
    public partial class StorageUnitsController : BaseController {
              /// <summary>
        /// Move items between SUs created during SU Disassembly
        /// </summary>
        [HttpPut]
        [Route("api/su/pickdisassemblyitem", Name = "picksdisassemblyitem")]
        public HttpResponseMessage PickdisassemblyItem(BusinessItemPlaceholder businessItems) {
            HttpResponseMessage response = new HttpResponseMessage();
            BusinessItem businessItemSource = businessItems.BusinessItems[0];
            BusinessItem businessItemTarget = businessItems.BusinessItems[1];
            // This line number links the request to a source line and to any target line already
            // created for it.
            int baseLineNum = businessItemTarget["WMSLineNum"]; //Base Line Num - WMS Line Num (source)
            SubBusinessItemContainer sourceLine = businessItemSource.Childs[0].Properties.FirstOrDefault(lne => lne["WMSLineNum"] == baseLineNum);
            // The requested amount comes from the second item's header, not from the source line.
            double Quantity = businessItemTarget.Header.GetValue<double>("Quantity");
            // Zero and negative quantities are rejected here.
            if (Quantity <= 0) {
                response = ResponseTools.GetErrorResponse("Quantity must be greater than zero");                    
            } else {
                double sourceQuantity = sourceLine.GetValue<double>("Quantity");
                // For example, a source line holding 10 with a request of 12 fails with the
                // translated prefix followed by "10", and nothing is changed.
                if (Quantity > sourceQuantity) {
                    {
                        response = ResponseTools.GetErrorResponse(Translator.Translate("Quantity cannot be greater than") + " " + sourceQuantity.ToString());
                    }
                } else {
                    SubBusinessItemContainer targetLine = businessItemSource.Childs[1].Properties.FirstOrDefault(lne => lne["WMSLineNum"] == baseLineNum);
                    // When no target line has this line number yet, a new one is added to the
                    // child whose Id is "Target", matched ignoring case.
                    if (targetLine == null) {
                        targetLine = new SubBusinessItemContainer();
                        businessItemSource.Childs.FirstOrDefault(c => c.Id.Equals("Target", StringComparison.InvariantCultureIgnoreCase)).Properties.Add(targetLine);
                        // The new line copies every header property of the second item, so it
                        // takes that header's Quantity and WMSLineNum and starts at the moved
                        // amount.
                        foreach (var header in businessItemTarget.Header) {
                            BusinessProperty headerProperty = new BusinessProperty() { DataType = header.DataType, Name = header.Name, Required = header.Required, Value = header.Value };
                            targetLine.Properties.Add(headerProperty);
                        }
                     
                    } else {
                        // For example, a target holding 3 that receives 4 becomes 7.
                        double TargetquantityTemp = targetLine.GetValue<double>("Quantity");
                        TargetquantityTemp += Quantity;           
                        targetLine["Quantity"] = TargetquantityTemp;
                    }
                    // For example, a source of 10 minus 4 leaves 6; moving the full amount leaves
                    // 0 and the line stays in the list.
                    sourceQuantity -= Quantity;
                    sourceLine["Quantity"] = sourceQuantity;
                    // Sends back the whole updated first item, so the client gets the source and
                    // target lines together.
                    response.Content = new ObjectContent<BusinessItem>(businessItemSource, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                }
            }
            return response;
        }
        
        /// <summary>
        /// Handling show target items checkbox in disassemble
        /// </summary>
        [HttpPut]
        [Route("api/su/sudisassembly/showtargetitems", Name = "showtargetitems")]
        public HttpResponseMessage ShowTargetItems(BusinessItem bi) {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Only the flag changes; the rest of the posted item is sent back unchanged.
            bi["ShowTargetItems"] = true;
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Handling hide target items checkbox in disassemble
        /// </summary>
        [HttpPut]
        [Route("api/su/sudisassembly/hidetargetitems", Name = "hidetargetitems")]
        public HttpResponseMessage HideTargetItems(BusinessItem bi) {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Mirror of ShowTargetItems, clearing the same flag.
            bi["ShowTargetItems"] = false;
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Selecting action in SU disassembly, two options are allowed, release to stock or new SU
        /// </summary>
        [HttpPut]
        [Route("api/su/sudisassembly/selectdisassemblyaction/{id}", Name = "selectdisassemblyaction")]
        public HttpResponseMessage SelectDisassemblyAction(BusinessItem bi, string id) {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Only these two ids pass, matched ignoring case; any other id returns an error and
            // leaves the item unchanged.
            if ((id.Equals("ReleaseToStock", StringComparison.InvariantCultureIgnoreCase)) || (id.Equals("NewSU", StringComparison.InvariantCultureIgnoreCase))) {
                // The id is used as the property name exactly as sent, and the other option's flag
                // is not cleared here.
                bi[id] = true;
                response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return response;
            } else {
                response = ResponseTools.GetErrorResponse("Invalid action");
                return response;
            }
            
        }
    }
}
