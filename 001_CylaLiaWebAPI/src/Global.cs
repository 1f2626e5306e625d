namespace CylaLia.WebAPI
{
    /// Names shared by the whole service.
    public static partial class Global
    {
        /// The property of a sub line that holds the id of the line it belongs to.
        public const string ParentIdFieldName = "ParentId";
    }
}
