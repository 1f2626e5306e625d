namespace CylaLia.Tools.CustomConfig
{
    /// The basic settings' definitions a workflow screen is built with (the screens only construct it).
    public class BasicCustomConfigDefinitions
    {
    }
}
