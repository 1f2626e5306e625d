namespace CylaLia.Base
{
    /// The answer of a store API step: the object (ErrorCode 0), or the error (ObjectId not 0 and the messages).
    public class ResponseData
    {
        public int ErrorCode { get; set; }
        public int ObjectId { get; set; }
        public ErrorMessages ErrorMessages { get; set; }
        public object Object { get; set; }
        /// The kind of object answered (e.g. SinglePurchaseReturn).
        public string JsonObject { get; set; }
    }

    public class ErrorMessages
    {
        public string ErrorMessageText { get; set; }
    }
}
