using NLog;

namespace CylaLia.WebAPI.Model
{
    /// Tells that a storage unit was put into a parent unit (the unit's document); the notice goes to the service log.
    public class AddToSUNotificationService
    {
        private static readonly Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        public static AddToSUNotificationService Instance { get; } = new AddToSUNotificationService();

        public void Send(PlainDocument document) => _log.Info("Storage unit {0} {1} was added to a parent unit", document.ObjectKey, document.DocEntry);
    }
}
