namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The processing of a document's container: a step starts a message pack, is refused while another one's pack is open, and
    /// discards its pack at its end.
    public class ContainerLogicsManager
    {
        private bool packing;

        public bool CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_QueueEmpty() => !packing;

        public void CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_StartMessagePack() => packing = true;

        public void CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_DiscardMessagePack() => packing = false;
    }
}
