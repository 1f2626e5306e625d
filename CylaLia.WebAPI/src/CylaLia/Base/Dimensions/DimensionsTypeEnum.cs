using System.ComponentModel;

namespace CylaLia.Base.Dimensions
{
    /// The project or cost-accounting dimension of a document line whose default value an SQL gives.
    public enum DimensionsTypeEnum
    {
        [Description("Project")] Project,
        [Description("Dimension 1")] Dimension1,
        [Description("Dimension 2")] Dimension2,
        [Description("Dimension 3")] Dimension3,
        [Description("Dimension 4")] Dimension4,
        [Description("Dimension 5")] Dimension5,
        [Description("COGS Dimension 1")] CogsDimension1,
        [Description("COGS Dimension 2")] CogsDimension2,
        [Description("COGS Dimension 3")] CogsDimension3,
        [Description("COGS Dimension 4")] CogsDimension4,
        [Description("COGS Dimension 5")] CogsDimension5
    }
}
