namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The values of the lines of a posted inventory transfer's groups (ContainerItems), by name.
    public interface IContainer
    {
        /// A line taken from stock: source warehouse (and bin allocation), target warehouse.
        public interface PickItems
        {
            string FromWhsCode { get; }
            string ToWhsCode { get; }
            bool ItemsOutOfSU { get; }
            object BinAllocation { get; }
        }

        /// A line put away: target warehouse and bin.
        public interface PutAwayItems
        {
            string ToWhsCode { get; }
            string ToBinCode { get; }
            int ToBinAbs { get; }
            bool ItemsOutOfSU { get; }
        }
    }
}
