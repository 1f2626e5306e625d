using System;

namespace CylaLia.WebAPI.Model
{
    /// What listeners of a business item learn of a change: the request, the item and the path of the changed part.
    public class BusinessItemEventArgs : EventArgs
    {
        public BusinessItemEventArgs(Guid requestGuid)
        {
            RequestGuid = requestGuid;
        }

        public Guid RequestGuid { get; }
        public BusinessItem.BusinessItem BusinessItem { get; set; }
        public string BusinessItemPath { get; set; }
    }
}
