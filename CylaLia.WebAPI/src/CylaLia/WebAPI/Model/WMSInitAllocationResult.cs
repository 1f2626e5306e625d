namespace CylaLia.WebAPI.Model
{
    /// The answer to the start of a transfer's packing: OK, or the error.
    public abstract class WMSInitAllocationResult
    {
        public bool Success { get; protected set; }
        public string Message { get; protected set; }
    }

    public class WMSInitAllocationResultOK : WMSInitAllocationResult
    {
        public WMSInitAllocationResultOK() { Success = true; }
    }

    public class WMSInitAllocationResultError : WMSInitAllocationResult
    {
        public WMSInitAllocationResultError(string message) { Message = message; }
    }

    /// The answer to the start of a transfer's receiving: initialized, or the error.
    public abstract class AllocationResponse
    {
        public bool Initialized { get; protected set; }
        public string Error { get; protected set; }
    }

    public class AllocationResponseInitialized : AllocationResponse
    {
        public AllocationResponseInitialized(bool initialized) { Initialized = initialized; }
    }

    public class AllocationResponseError : AllocationResponse
    {
        public AllocationResponseError(string error) { Error = error; }
    }
}
