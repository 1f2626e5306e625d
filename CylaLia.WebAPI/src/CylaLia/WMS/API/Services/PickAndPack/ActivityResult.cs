namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Outcome of a push: Success with the pushed Item, or the ErrorMessage.
    public class ActivityResult<T>
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public T Item { get; set; }

        public static ActivityResult<T> Ok(T item) => new ActivityResult<T> { Success = true, Item = item };
        public static ActivityResult<T> Error(string message) => new ActivityResult<T> { Success = false, ErrorMessage = message };
    }
}
