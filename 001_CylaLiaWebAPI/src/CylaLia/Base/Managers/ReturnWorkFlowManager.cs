using System.Collections.Generic;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Enums;
using CylaLia.Connection;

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
    }
}
