namespace CylaLia.WebAPI.Tools
{
    /// The code page a label file is written in (Windows code page numbers).
    public enum Codepages
    {
        Default = 0,
        Unicode = 1200
    }
}
