namespace CylaLia.Base
{
    /// The terminal's settings sent with a store API validation.
    public class AdvancedSettings
    {
    }
}
