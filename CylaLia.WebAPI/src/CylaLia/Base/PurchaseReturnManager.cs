using System;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Settings;

namespace CylaLia.Base
{
    /// Fills a purchase return being built with what the company knows of it.
    public class PurchaseReturnManager
    {
        private readonly WMSConnection connection;

        public PurchaseReturnManager(WMSConnection connection, Activity activity)
        {
            this.connection = connection;
            Activity = activity;
        }

        public Activity Activity { get; }

        /// The return with its warehouse's bin use (BinActivat) and default bin (DftBinAbs), its vendor's name (VendorName), and as
        /// SUComponents the contents of the open storage units in its warehouse that it does not list yet.
        public BusinessItem PopulateWith(BusinessItem value)
        {
            if (value.Container == null) value.Container = new BusinessItemContainer();
            var header = value.Container.Header;
            string whsCode = header.GetValue<string>("WhsCode");
            if (string.IsNullOrEmpty(whsCode)) return value;
            var warehouse = connection.ExecuteMultiFieldQuery("SELECT \"BinActivat\", \"DftBinAbs\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whsCode));
            header.SetValue("BinActivat", warehouse.GetValue<string>("BinActivat") ?? "N");
            if (!header.ContainsKey("DftBinAbs")) header.SetValue("DftBinAbs", warehouse.GetValue<int>("DftBinAbs"));
            string vendor = header.GetValue<string>("VendorRef");
            if (!string.IsNullOrEmpty(vendor))
                header.SetValue("VendorName", connection.ExecuteScalar<string>("SELECT \"CardName\" FROM \"OCRD\" WHERE \"CardCode\" = @p0", WMSConnection.Args(vendor)));
            string Key(BusinessProperties p) => string.Join("|", p.GetValue<string>("SUCode"), p.GetValue<string>("ItemCode"), p.GetValue<string>("DistNumber"), p.GetValue<int>("BinAbs"));
            var known = value.SUComponents.Select(c => Key(c.Header)).ToList();
            foreach (var row in connection.DILicensePlates().ByWarehouse(whsCode).WithFilter(q => q.Custom(r => r.GetValue<string>("Status") == "O" && !string.IsNullOrEmpty(r.GetValue<string>("ItemCode")))).FindBusinessItems())
            {
                var component = row.ToSUCode(row.Header.GetValue<decimal>("Quantity"));
                if (known.Contains(Key(component.Header), StringComparer.InvariantCultureIgnoreCase)) continue;
                value.SUComponents.Add(component);
            }
            return value;
        }
    }
}
