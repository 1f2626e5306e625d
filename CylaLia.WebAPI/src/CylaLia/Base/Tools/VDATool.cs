using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.CustomConfig;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;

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

        /// The step gets the CommonVDANumberOfScan part-number scan fields (MnfCatalogNo1..n), each bound to its property on bi.
        public static void SetVDAFields(ICustomConfigReaderDB config, Step step, BusinessItem bi, string workflowId)
        {
            int.TryParse(config.ReadValue("CommonVDANumberOfScan"), out int count);
            AddScanFields(step, bi, GetVdaProperties("MnfCatalogNo", count), workflowId);
        }

        /// With DispatchControlExtraVieldOfScan set, the step gets a scan field for that field of the VDA record too.
        public static void SetVDAExtraFieldScan(ICustomConfigReaderDB config, Step step, BusinessItem bi)
        {
            var field = config.ReadValue("DispatchControlExtraVieldOfScan");
            if (!string.IsNullOrEmpty(field))
                AddScanFields(step, bi, new[] { field }, "Extra");
        }

        /// The step named PackageNumber gets the DispatchControlPackageCodeNumberOfScan package-number scan fields (PackageNumber1..n).
        public static void SetPackageNumberFields(WMSConnection conn, ICustomConfigReaderDB config, Workflow workflow)
        {
            int.TryParse(config.ReadValue("DispatchControlPackageCodeNumberOfScan"), out int count);
            AddScanFields(workflow.Steps.FirstOrDefault(s => "PackageNumber".Equals(s.Name, StringComparison.InvariantCultureIgnoreCase)), workflow.DataBinding.Object, GetVdaProperties("PackageNumber", count), workflow.Name);
        }

        /// A label and a text box bound to the header property per scan field, below the step's last control; bi gets the properties it lacks.
        private static void AddScanFields(Step step, BusinessItem bi, IEnumerable<string> names, string uidPrefix)
        {
            if (step == null) return;
            var items = new List<Item>(step.Items);
            int top = items.Count == 0 ? 55 : items.Max(i => i.Top + i.Height) + 5;
            foreach (var name in names)
            {
                if (bi != null && !bi.Header.Exists(p => p.Name == name)) bi[name] = "";
                items.Add(new Item { Enabled = 1, FontSize = 8, Height = 20, Left = 5, Top = top, Type = 15, Uid = $"lbl{uidPrefix}{name}", Width = 100, BackgroundColor = "255;255;255;", Specyfic = new Specific { Title = name } });
                items.Add(new Item { Enabled = 1, FontSize = 9, Height = 20, Left = 110, Top = top, Type = (int)ControlType.ttEdit, Uid = $"e{uidPrefix}{name}", Width = 120, BackgroundColor = "255;255;255;",
                    Specyfic = new Specific { Title = "", Databind = new DatabindDescription { BindField = name, Type = "local", DatasourceId = "Header" } } });
                top += 25;
            }
            step.Items = items.ToArray();
        }

        private static bool Listed(string cardCodes, string cardCode) =>
            !string.IsNullOrEmpty(cardCode) && (cardCodes ?? "").Split(';').Any(c => c.Trim().Equals(cardCode, StringComparison.InvariantCultureIgnoreCase));
    }
}
