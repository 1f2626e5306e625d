namespace CylaLia.WebAPI.Model
{
    /// What is loaded with the units found: LoadNestedElements, the unit each belongs to.
    public class BORetriveOptions
    {
        public BORetriveOptions(bool boArrangedByAx)
        {
            BOArrangedByAx = boArrangedByAx;
        }

        public bool BOArrangedByAx { get; }
        public bool LoadNestedElements { get; set; }
    }
}
