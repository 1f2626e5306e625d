namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class SimpleBusinessItem
    {
        /// The lines the row's Container value (a line) holds: a storage unit content row's lines.
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemContainer Container
        {
            get => BusinessItemContainer.Of(Header, "Container");
            set => BusinessItemContainer.Keep(Header, "Container", value);
        }
    }
}
