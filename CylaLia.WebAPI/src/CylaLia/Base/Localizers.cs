using CylaLia.Base.Extensions;
using CylaLia.Tools.Translations;

namespace CylaLia.Base
{
    /// Messages of the store API by their keys, in the caller's language.
    public static class Localizers
    {
        public static string L(string key) => (ActivityContext.Current?.Connection?.Translator() ?? Translator.Manager).Translate(key);

        public static void ThrowException(string key) => throw new BusinessLogicException(L(key));
    }
}
