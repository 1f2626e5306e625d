using System;

namespace CylaLia.WebAPI.BusinessLogic.GoodsIssue
{
    /// Checks of the goods issue form before it is saved.
    public static class GoodsIssueValidationHelper
    {
        /// The id the client gives a form so that posting it twice adds one document: trimmed; a blank one gets a new id.
        public static string AssignObjectId(string objectId)
        {
            objectId = objectId.Trim();
            if (objectId.Length > 100) throw new ArgumentException("The object id is longer than 100 characters");
            return objectId.Length == 0 ? Guid.NewGuid().ToString("N") : objectId;
        }
    }
}
