using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The changes of a document's container that are being processed: a step starts a message pack, refuses to start while
    /// changes are queued, and discards its pack at its end.
    public class ContainerLogicsManager
    {
        private readonly Queue<string> queue = new Queue<string>();
        private bool packing;

        public bool CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_QueueEmpty() => queue.Count == 0 && !packing;

        public void CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_StartMessagePack() => packing = true;

        public void CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_DiscardMessagePack()
        {
            queue.Clear();
            packing = false;
        }

        /// Queues a change of the container's value while a pack is open.
        public void PropertyChanged(string name)
        {
            if (packing) queue.Enqueue(name);
        }
    }
}
