namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// Whether bin locations are used, as a warehouse gives it (BinActivat), unset when unknown.
    public struct BinSetting
    {
        private readonly bool? value;

        public BinSetting(bool? value)
        {
            this.value = value;
        }

        public bool GetValueOrDefault() => value ?? false;

        public override string ToString() => value?.ToString() ?? "";
    }
}
