/*
 * Stages configuration values by key and writes them all on Update.
 */
namespace CylaLia.Base.CustomConfig
{
    public interface ICustomConfigWriterDB
    {
        void SetValue(string key, string value);
        void Update();
    }
}
