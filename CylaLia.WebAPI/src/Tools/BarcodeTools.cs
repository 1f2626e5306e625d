using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// Label files for barcode label printers: one record a label (the label layout's name and the values it prints),
    /// written to a text file in the label's code page and sent to a printer by the system's print spooler.
    public class BarcodeTools
    {
        public string PrepareDocument(string documentLabel, BusinessItem item) => PrepareDocument(documentLabel, item.Header);

        public string PrepareDocument(string documentLabel, BusinessItemGroup item) => PrepareDocument(documentLabel, item.Properties);

        /// One label: its layout name, then Name=Value of each value (invariant culture), tab separated.
        private static string PrepareDocument(string documentLabel, BusinessProperties values) =>
            string.Join("\t", new[] { documentLabel }.Concat(values.Where(p => p.Value != null && !(p.Value is SubBusinessItemContainer))
                .Select(p => p.Name + "=" + Convert.ToString((object)p.Value, CultureInfo.InvariantCulture).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));

        /// Writes the labels under the label file's name (its first line) to a new text file; the file's path.
        public string GenerateTextFile(string labelName, List<string> labels, Codepages codepage = Codepages.Unicode)
        {
            string path = Path.Combine(Path.GetTempPath(), "CylaLiaLabels", $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[] { labelName ?? "" }.Concat(labels.Where(l => l != null)), Encoding.GetEncoding(codepage == Codepages.Default ? Encoding.Default.CodePage : (int)codepage));
            return path;
        }

        public void Print(string printerName, BusinessItem item) => Print(printerName, item.Header);

        public void Print(string printerName, BusinessItemGroup item) => Print(printerName, item.Properties);

        /// Sends the label file (LabelFile) to the printer as raw data, once (Copies is the number of labels in the file).
        private static void Print(string printerName, BusinessProperties values)
        {
            string file = values.GetValue<string>("LabelFile");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new FileNotFoundException("No label file to print", file);
            var start = new ProcessStartInfo("lpr", $"-P \"{printerName}\" -o raw \"{file}\"") { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException($"Printing on {printerName} failed: {error}");
            }
        }
    }
}
