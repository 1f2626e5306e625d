namespace CylaLia.Base.SU
{
    /// The outcome of submitting a storage unit's pick: OK, or Error with the reason; Response what the WMS service answered.
    public class ResultSubmitType
    {
        public ResultType Result { get; set; }
        public string Error { get; set; } = "";
        public dynamic Response { get; set; }
    }
}
