/*
 * Sets up localization at startup: XML language dictionaries are registered for en-US and pl-PL,
 * then the UI culture picks one of them, which is applied to the shared LanguageContext and to
 * both cultures of the starting thread.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using CylaLia.ServiceManager.Localization;

namespace CylaLia.ServiceManager.WebApiSettings
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            LanguageDictionary.RegisterDictionary(CultureInfo.GetCultureInfo("en-US"), new XmlLanguageDictionary("en-EN", true));
            LanguageDictionary.RegisterDictionary(CultureInfo.GetCultureInfo("pl-PL"), new XmlLanguageDictionary("pl-PL", true));

            var currentCultureName = CultureInfo.CurrentUICulture.Name;

            // Only an exact pl-PL UI culture selects Polish; any other, such as pl or en-GB, falls
            // back to en-US, so the chosen culture always has a dictionary registered above.
            if (currentCultureName == "pl-PL")
            {
                LanguageContext.Instance.Culture = CultureInfo.GetCultureInfo("pl-PL");
                Thread.CurrentThread.CurrentCulture = LanguageContext.Instance.Culture;
                Thread.CurrentThread.CurrentUICulture = LanguageContext.Instance.Culture;
            }
            else
            {
                LanguageContext.Instance.Culture = CultureInfo.GetCultureInfo("en-US");
                Thread.CurrentThread.CurrentCulture = LanguageContext.Instance.Culture;
                Thread.CurrentThread.CurrentUICulture = LanguageContext.Instance.Culture;
            }
            // The base call comes last, so Startup event handlers already see the chosen culture.
            base.OnStartup(e);
        }

    }
}
