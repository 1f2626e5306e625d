/*
 * Overrides the goods receipt PO controller's HTTP entry points and its line-collection hooks.
 * Post and Get pass the request into the base request pipeline. Patch and Put first check the
 * request's line collection and reject it if any remaining line's DataStatus is not "U"; Put first
 * drops lines marked "D". The collection hooks load or filter the sub item's lines, and AfterLoad
 * then locks lines whose SUCode matches one of three configured codes.
 */
using System;
using CylaLia.Core.DI;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using CylaLia.Base;
using SAPbobsCOM;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.SessionState;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        public override HttpResponseMessage Post()
        {
            // Post is routed through HttpRequestHandler with the incoming request and the POST
            // method, instead of calling a base Post.
            return HttpRequestHandler(this.Request, HttpMethod.Post);
        }
        public override HttpResponseMessage Patch(int key)
        {
            var collection = this.RequestSBI.SubBusinessItem.Collection;
            // A missing or empty line collection fails with "error.no-items" before any status
            // check runs.
            if (collection == null || collection.Count == 0)
                throw new Exception("error.no-items");
            // Takes the first line whose DataStatus does not match "U". For lines with statuses U,
            // U, A, the third line is picked and the exception text becomes
            // "error.invalid-data-status#A," followed by that line's LineId.
            var itm = collection.Where(z => !z.Properties["DataStatus"].EqualsICIC("U")).FirstOrDefault();
            if (itm != null)
                throw new Exception("error.invalid-data-status#" + itm.Properties["DataStatus"] + "," + itm.Properties["LineId"]);
            return base.Patch(key);
        }

        public override HttpResponseMessage Put(int key)
        {
            var collection = this.RequestSBI.SubBusinessItem.Collection;
            // Lines marked "D" are removed before the checks, so a Put holding only deleted lines
            // ends up empty and fails with "error.no-items". If the collection is null, the
            // null-conditional skips the removal and the null check below throws.
            collection?.RemoveAll(prp => prp.Properties["DataStatus"].EqualsICIC("D"));
            if (collection == null || collection.Count == 0)
                throw new Exception("error.no-items");
            var itm = collection.Where(z => !z.Properties["DataStatus"].EqualsICIC("U")).FirstOrDefault();
            if (itm != null)
                throw new Exception("error.invalid-data-status#" + itm.Properties["DataStatus"] + "," + itm.Properties["LineId"]);
            return base.Put(key);
        }

        public HttpResponseMessage Get(int key)
        {
            // Builds a fresh GET message for the same request URI and runs it through
            // ExecuteRequest; key is not read here.
            return ExecuteRequest(new HttpRequestMessage(HttpMethod.Get, this.Request.RequestUri));
        }

        #region Colllection
        /// <summary>
        /// Loading and getting both fill the lines through the sub item's DoLoad and return the
        /// same source instance.
        /// </summary>
        public override SimpleBusinessItem DoLoadCollection(SimpleBusinessItem source, SAPbobsCOM.Documents doc, List<Core.Callback.IFilter> lstCallback)
        {
            source.SubBusinessItem.DoLoad();
            return source;
        }
        public override SimpleBusinessItem DoCreateCollection(SimpleBusinessItem source, SAPbobsCOM.Documents doc, List<Core.Callback.IFilter> lstCallback)
        {
            // Creation differs from load and get: it calls FilteredList on the sub item instead of
            // DoLoad.
            source.SubBusinessItem.FilteredList();
            return source;
        }

        public override SimpleBusinessItem DoGetCollection(SimpleBusinessItem source, SAPbobsCOM.Documents doc, List<Core.Callback.IFilter> lstCallback)
        {
            source.SubBusinessItem.DoLoad();
            return source;
        }
        #endregion
        public override SimpleBusinessItem AfterLoad(SimpleBusinessItem source, SAPbobsCOM.Documents doc, List<Core.Callback.IFilter> lstCallback)
        {
            // The same rule runs for three configuration keys. When a key resolves, its U_SUCode
            // is taken after a cast to ScanningWSInformation. A line matches only if its ItemType
            // is "tItems" and its SUCode equals that code. Each property's existence is checked
            // before it is read through the indexer.
            var wscommableserial = WSsystemHandler.Instance.GetWSInformationCode("#AddCom#Mandatory#Ser");
            if (wscommableserial != null)
            {
                var wscommableserialcode = ((CylaLia.WebAPI.Model.WMSConfiguration.ScanningWSInformation)wscommableserial).U_SUCode;
                var wscomsitems = source.SubBusinessItem.Collection;
                foreach (var wscomItem in wscomsitems)
                {
                    if (wscomItem.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && wscomItem["ItemType"].EqualsICIC("tItems")
                        && wscomItem.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && wscomItem["SUCode"].EqualsICIC(wscommableserialcode))
                    {
                        // A matching line is locked by setting both Edit and Delete to the
                        // integer-string form of false.
                        wscomItem["Edit"] = false.ToIntString();
                        wscomItem["Delete"] = false.ToIntString();
                    }
                }
            }
            // The second key applies the same lock. A line that matches more than one code is
            // simply set to the same values again.
            var wscommableequipment = WSsystemHandler.Instance.GetWSInformationCode("#AddCom#Mandatory#Equ");
            if (wscommableequipment != null)
            {
                var wscommableequipmentcode = ((CylaLia.WebAPI.Model.WMSConfiguration.ScanningWSInformation)wscommableequipment).U_SUCode;
                var wscomeitems = source.SubBusinessItem.Collection;
                foreach (var wsceqItem in wscomeitems)
                {
                    if (wsceqItem.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && wsceqItem["ItemType"].EqualsICIC("tItems")
                        && wsceqItem.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && wsceqItem["SUCode"].EqualsICIC(wscommableequipmentcode))
                    {
                        wsceqItem["Edit"] = false.ToIntString();
                        wsceqItem["Delete"] = false.ToIntString();
                    }
                }
            }

            // Third key, same matching and locking as the first two blocks.
            var wscomequipment = WSsystemHandler.Instance.GetWSInformationCode("#AddCom#Mandatory#Tools");
            if (wscomequipment != null)
            {
                var wscomequipmentcode = ((CylaLia.WebAPI.Model.WMSConfiguration.ScanningWSInformation)wscomequipment).U_SUCode;
                var wscomitems = source.SubBusinessItem.Collection;
                foreach (var wscomItem in wscomitems)
                {
                    if (wscomItem.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && wscomItem["ItemType"].EqualsICIC("tItems")
                        && wscomItem.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && wscomItem["SUCode"].EqualsICIC(wscomequipmentcode))
                    {
                        wscomItem["Edit"] = false.ToIntString();
                        wscomItem["Delete"] = false.ToIntString();
                    }
                }
            }
            // Returns the same source object, with its lines changed in place.
            return source;
        }
    }
}
