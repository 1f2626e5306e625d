namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class SimpleBusinessItem
    {
        /// The lines held under the row's Container value (a storage unit content row's lines).
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemContainer Container
        {
            get => BusinessItemContainer.Of(Header, "Container");
            set => SetValue("Container", value);
        }
    }
}
