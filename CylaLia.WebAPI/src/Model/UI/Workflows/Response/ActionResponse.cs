using CylaLia.WebAPI.Model.Enums;

namespace CylaLia.WebAPI.Model.UI.Workflows.Response
{
    /// An answer telling the terminal what to do (header "WMSContentType: ActionResponse"): show a message, refresh, take the content.
    public class ActionResponse
    {
        public bool ShowMessage { get; set; }
        public string Message { get; set; }
        public bool RefreshUI { get; set; }
        public ContentType ContentType { get; set; }
        public ActionStatus Status { get; set; }
        public object Content { get; set; }
    }
}
