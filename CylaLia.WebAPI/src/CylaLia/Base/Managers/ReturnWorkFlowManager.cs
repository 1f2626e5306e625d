using System.Collections.Generic;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Enums;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Managers
{
    /// Where an item-details workflow goes once the item is added, from the transaction's custom configuration setting.
    public class ReturnWorkFlowManager
    {
        private static ReturnWorkFlowManager _manager;
        public static ReturnWorkFlowManager Manager => _manager ?? (_manager = new ReturnWorkFlowManager());

        /// Sets ReturnToItemDetails / ReturnToList / ReturnToScanNextItem in the workflow values from the setting settingName (a ReturnWorkflowEnum).
        public void SetReturnWorkflowSteps(WMSConnection conn, Dictionary<string, object> values, string settingName)
        {
            var step = CustomConfigurationManager.GetReader(conn).ReadEnumValue<ReturnWorkflowEnum>(settingName);
            values["ReturnToItemDetails"] = step == ReturnWorkflowEnum.ItemDetails;
            values["ReturnToList"] = step == ReturnWorkflowEnum.ReturnToList;
            values["ReturnToScanNextItem"] = step == ReturnWorkflowEnum.ScanNextItem;
        }

        /// The same steps set on the scanned item, from the setting settingName.
        public void SetReturnWorkflowSteps(WMSConnection conn, BusinessItem item, string settingName)
        {
            var values = new Dictionary<string, object>();
            SetReturnWorkflowSteps(conn, values, settingName);
            foreach (var value in values)
                item[value.Key] = value.Value;
        }

        public void SetPickAndPackScanningReturnWorkflow(WMSConnection conn, BusinessItem item) => SetReturnWorkflowSteps(conn, item, "PickAndPackSelectWorkflowItemDetailsReturn");

        public void SetPFPickOrderScanningReturnWorkflow(WMSConnection conn, BusinessItem item) => SetReturnWorkflowSteps(conn, item, "PFPickOrderSelectWorkflowItemDetailsReturn");
    }
}
