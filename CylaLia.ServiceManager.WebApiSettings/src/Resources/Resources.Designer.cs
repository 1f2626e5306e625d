namespace CylaLia.ServiceManager.WebApiSettings.Resources {
    /// <summary>
    ///   A strongly-typed resource class for Resources.resx (the language names shown for LanguageEnum).
    /// </summary>
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CylaLia.ServiceManager.WebApiSettings.Resources.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string French {
            get {
                return ResourceManager.GetString("French", resourceCulture);
            }
        }

        internal static string Polish {
            get {
                return ResourceManager.GetString("Polish", resourceCulture);
            }
        }

        internal static string English {
            get {
                return ResourceManager.GetString("English", resourceCulture);
            }
        }

        internal static string Dutch {
            get {
                return ResourceManager.GetString("Dutch", resourceCulture);
            }
        }

        internal static string Chinese {
            get {
                return ResourceManager.GetString("Chinese", resourceCulture);
            }
        }

        internal static string Finnish {
            get {
                return ResourceManager.GetString("Finnish", resourceCulture);
            }
        }
    }
}
