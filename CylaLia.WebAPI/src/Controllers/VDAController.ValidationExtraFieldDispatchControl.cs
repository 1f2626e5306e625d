/*
 * Validates the extra fields of a dispatch-control business item. It returns false when an extra
 * field is named but has no value, or when a quantity check is requested with a quantity of zero;
 * items from any other workflow pass.
 */
using CylaLia.Base;
using CylaLia.BaseLayer;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class VDAController : BaseController
    {
        bool ValidationExtraFieldDispatchControl(Model.BusinessItem.BusinessItem bi)
        {
            // The match ignores case, so "dispatchcontrolitem" also qualifies.
            if (bi.WorkflowID.Equals("DispatchControlItem", StringComparison.InvariantCultureIgnoreCase))
            {
                if ((!string.IsNullOrEmpty(bi["ExtraFieldName"])) &&
                    (string.IsNullOrEmpty(bi["ExtraFieldValue"])))
                    return false;
                if (bi["CheckQty"] && bi["CheckQuantity"] == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// These serializers are static, so each is built once and shared by every controller
        /// instance.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer serWorkflow = new System.Xml.Serialization.XmlSerializer(typeof(Model.UI.Workflows.Workflow));
        private static System.Xml.Serialization.XmlSerializer serBusinessobject = new System.Xml.Serialization.XmlSerializer(typeof(Model.BO.BusinessObject));
    }
}
