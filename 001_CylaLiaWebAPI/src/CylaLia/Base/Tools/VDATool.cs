using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Tools
{
    /// The VDA (part / package number) scan fields: a number is scanned several times into fields named prefix1..prefixN.
    public static class VDATool
    {
        /// The names of the scan fields: prefix1 .. prefix{numberOfScan}.
        public static List<string> GetVdaProperties(string prefix, int numberOfScan) =>
            Enumerable.Range(1, Math.Max(numberOfScan, 0)).Select(i => prefix + i).ToList();

        /// True when every scan field holds a value.
        public static bool CatalogNumbersFilled(BusinessItem value, string prefix, int numberOfScan) =>
            GetVdaProperties(prefix, numberOfScan).All(n => value.Header.Exists(p => p.Name == n) && !string.IsNullOrEmpty(Convert.ToString((object)value[n])));

        /// Empties the scan fields.
        public static void ClearVDAFieldsValue(BusinessItem value, string prefix, int numberOfScan)
        {
            foreach (var name in GetVdaProperties(prefix, numberOfScan))
                value[name] = "";
        }

        /// Whether part numbers are verified for the customer (listed in DispatchControlVerifyPartNumbersCardCodes, ';'-separated).
        public static bool DispachControlVerifyPartNumbersCardCodes(ICustomConfigReaderDB config, string cardCode) =>
            Listed(config.ReadValue("DispatchControlVerifyPartNumbersCardCodes"), cardCode);

        /// Whether the package number of storage units is verified for the customer (DispatchControlBPVerifyPackageNumber and the
        /// customer listed in DispatchControlVerifyPackageNumbersCardCodes).
        public static bool DispachControlSUPackageNumberValidationEnabled(ICustomConfigReaderDB config, string cardCode) =>
            config.ReadBoolValue("DispatchControlBPVerifyPackageNumber") && Listed(config.ReadValue("DispatchControlVerifyPackageNumbersCardCodes"), cardCode);

        private static bool Listed(string cardCodes, string cardCode) =>
            !string.IsNullOrEmpty(cardCode) && (cardCodes ?? "").Split(';').Any(c => c.Trim().Equals(cardCode, StringComparison.InvariantCultureIgnoreCase));
    }
}
