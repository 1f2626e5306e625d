/*
 * The read calls of the company's custom configuration, which CustomConfigReaderDB provides.
 */
namespace CylaLia.Tools.CustomConfig
{
    public interface ICustomConfigReaderDB
    {
        bool ReadBoolValue(string key);
        bool ReadBoolValue(string key, bool defaultValue);
        string ReadValue(string key);
        T ReadEnumValue<T>(string key) where T : struct;
        bool ReadEnumValueIfExists<T>(string key, out T value) where T : struct;
    }
}
