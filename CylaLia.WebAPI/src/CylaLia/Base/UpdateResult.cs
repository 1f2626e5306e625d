namespace CylaLia.Base
{
    /// The outcome of saving a business item: its status and, on error, the message (MLV1).
    public class UpdateResult
    {
        public enum ActionResult { Success, Error }

        public ActionResult Status { get; set; }
        public MLV MLV1 { get; set; }

        /// The error's text ("" when there is none).
        public string ExceptionString => MLV1?.Exception?.Message ?? "";
    }
}
