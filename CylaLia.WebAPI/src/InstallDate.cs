using System;
using System.Linq;

namespace CylaLia.WebAPI
{
    using System;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>Manages the installation date for this application.
    /// Can read the value if installation date was previously stored,
    /// can store the value if it wasnt stored previously. It can
    /// also check if the date was stored previously.</summary>
    public class InstallDate
    {
        /// <summary>RegistryKey where the installation date is stored.</summary>
        static string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer";

        /// <summary>Name of the value holding the installation date.</summary>
        static string Name = @"LoggingSettings";

        /// <summary>Writes the installation date to the registry if
        /// it wasnt stored previously.</summary>
        public static void Write()
        {
            // Opened writable, and an existing value is never overwritten, so the first recorded
            // date stays.
            var rootKey = Registry.LocalMachine.OpenSubKey(Key, true);

            if (rootKey.GetValue(Name) == null)
            {
                // Only the date part is stored, as a DateTime binary value in a QWORD, and Read
                // turns it back with FromBinary.
                rootKey.SetValue(Name, DateTime.Now.Date.ToBinary(), RegistryValueKind.QWord);
            }
        }

        /// <summary>Reads the installation date from the registry.
        /// Returns default(DateTime) if it wasnt stored previously.</summary>
        public static DateTime Read()
        {
            var rootKey = Registry.LocalMachine.OpenSubKey(Key);

            // A missing value defaults to 0, which reads as no date and gives DateTime.MinValue.
            var binaryDate = (long)rootKey.GetValue(Name, 0L);
            if (binaryDate != 0)
            {
                return DateTime.FromBinary(binaryDate);
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>Returns true if installation date is stored in the
        /// registry.</summary>
        public static bool IsAvailable()
        {
            var rootKey = Registry.LocalMachine.OpenSubKey(Key);

            return rootKey.GetValue(Name) != null;
        }
    }
}
