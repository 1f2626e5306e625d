/*
 * Builds the key-value containers that describe a return's sub-lines and bin lines, and copies
 * request line details into an existing container. The three methods do not call one another; each
 * fills only the keys it sets, so the caller must merge them where both kinds of line are needed.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Hangfire;
using Newtonsoft.Json;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// A new sub-line starts with nothing counted: Quantity is 0 against the given open
        /// quantity.
        /// </summary>
        private SubBusinessItemContainer PreparingSubLine(WMSConnection conn, string distNumber,
            int defaultBinAbs, double openQty, bool binEnabled, string whsCode, int binRefLineId)
        {
            var subLineBufferItem = new SubBusinessItemContainer();

            subLineBufferItem["DistNumber"] = distNumber;
            subLineBufferItem["Text"] = Translator.Translate("Quantity");
            subLineBufferItem["BinAbs"] = defaultBinAbs;
            subLineBufferItem["Quantity"] = 0d;
            subLineBufferItem["QuantityCatchWeight"] = 1d;
            subLineBufferItem["OpenQuantity"] = openQty;
            // With bins enabled the location is left empty for a bin to be chosen; otherwise the
            // warehouse code is used.
            subLineBufferItem["Location"] = binEnabled ? "" : whsCode;

            // For an open quantity of 5 this gives "0/5", with the open part formatted by the
            // configured quantity number format.
            subLineBufferItem["DisplayQty"] =
                String.Format("{0}/{1}", 0, subLineBufferItem["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));

            subLineBufferItem["LineId"] = binRefLineId;
            subLineBufferItem["Highlighted"] = false;
            subLineBufferItem["InDb"] = true;
            return subLineBufferItem;
        }
        private SubBusinessItemContainer PrepatingBinLine(WMSConnection conn, double quantity, int defaultBinAbs, int binRefLineId)
        {
            var line = new SubBusinessItemContainer();

            line["Quantity"] = quantity;
            line["LineId"] = binRefLineId;
            line["BinAbsEntry"] = defaultBinAbs;
            // The bin code is looked up through the connection from the bin's absolute entry.
            line["BinCode"] = conn.BinCode(defaultBinAbs);

            return line;
        }

        private void FillLineDetailsFromRequest(WMSConnection conn, Document_Lines lines, string itemCode, int docEntry, int lineNum, SubBusinessItemContainer container)
        {
            var unitPrice = lines.UnitPrice;
            // Only the unit price is copied; the other parameters are not read here.
            container.Properties["UnitPrice"] = unitPrice;
        }
    }
}
