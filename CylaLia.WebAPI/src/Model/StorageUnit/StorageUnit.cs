using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.StorageUnit
{
    /// A storage unit of the SU document API: its @CT_WMS_OSTU values (General), content lines (Lines) and the units inside it (Children),
    /// read and saved through SUManager over the connection of BOManager.
    public class StorageUnit : LicensePlate
    {
        public const StorageUnitType atCreator = StorageUnitType.atCreator, atContainer = StorageUnitType.atContainer, atContainerPlates = StorageUnitType.atContainerPlates;

        [JsonIgnore] public StorageUnitGeneral General => new StorageUnitGeneral(Header);
        public new List<StorageUnitLine> Lines { get; set; } = new List<StorageUnitLine>();
        public List<StorageUnit> Children { get; set; } = new List<StorageUnit>();
        [JsonIgnore] public StorageUnitType Type { get => GetValue<StorageUnitType>("Type"); set => SetValue("Type", value); }

        /// A header value (as object, so the value extensions apply to it).
        public new object this[string name] { get => Header.GetValueObject(name); set => Header.SetValue(name, value); }

        private static SUManager Manager => new SUManager(BOManager.Instance.Connection);
        private static WMSConnection Connection => BOManager.Instance.Connection;

        public static StorageUnit FindBySUCode(string code) => From(Manager.GetSU(code, true));

        public static StorageUnit FindByDocEntry(int docEntry) =>
            FindBySUCode(Connection.ExecuteScalar<string>("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(docEntry)));

        /// The first unit stored in the bin.
        public static StorageUnit FindByBin(int binAbs) =>
            FindBySUCode(Connection.ExecuteScalar<string>("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_BinAbs\" = @p0 ORDER BY \"DocEntry\"", WMSConnection.Args(binAbs)));

        /// The unit of a stored one (its header values, its item rows as lines, its "SU" rows as children).
        internal static StorageUnit From(LicensePlate lp)
        {
            if (lp == null) return null;
            var su = new StorageUnit { Header = lp.Header, UserFields = lp.UserFields };
            su.Type = Enum.TryParse(lp.GetValue<string>("Type"), out StorageUnitType type) ? type
                : string.IsNullOrEmpty(lp.GetValue<string>("Parent")) ? atContainer : atContainerPlates;
            su.Attachments = string.IsNullOrEmpty(lp.GetValue<string>("BPPackageNo")) ? null : new List<string> { lp.GetValue<string>("BPPackageNo") };
            foreach (var row in lp.Childs.SelectMany(c => c.Properties))
            {
                var child = row.GetValue<string>("ItemType") == "SU" ? lp.LicensePlates.FirstOrDefault(c => c.SUCode == row.GetValue<string>("ItemCode")) : null;
                if (child == null) su.Lines.Add(new StorageUnitLine(row));
                else
                {
                    var c = From(child);
                    c["WMSLineNum"] = row["WMSLineNum"];
                    su.Children.Add(c);
                }
            }
            return su;
        }

        /// The unit as SUManager saves it: header, content rows (lines, then one "SU" row per unit inside) and those units.
        private LicensePlate ToLicensePlate()
        {
            var lp = new LicensePlate { Header = new BusinessProperties(Header), UserFields = UserFields };
            lp["SUCode"] = SUCode ?? (string)this["Code"];
            lp["Type"] = Type.ToString();
            if (Attachments != null) lp["BPPackageNo"] = Attachments.FirstOrDefault() ?? "";
            var content = new SubBusinessItem { Id = "Content" };
            content.Properties.AddRange(Lines.Select(l => l.ToRow()));
            foreach (var c in Children)
            {
                lp.LicensePlates.Add(c.ToLicensePlate());
                if (!content.Properties.Any(r => r.GetValue<string>("ItemType") == "SU" && r.GetValue<string>("ItemCode") == c.SUCode))
                    content.Properties.Add(new SubBusinessItemContainer { Properties = new BusinessProperties { new BusinessProperty("ItemType", "SU"), new BusinessProperty("ItemCode", c.SUCode), new BusinessProperty("Quantity", 1d) } });
            }
            foreach (var r in content.Properties.Where(r => r.GetValue<string>("ItemType") == "SU" && !lp.LicensePlates.Any(c => c.SUCode == r.GetValue<string>("ItemCode"))).ToList())
            {
                var unit = Manager.GetSU(r.GetValue<string>("ItemCode"), false);
                if (unit != null) lp.LicensePlates.Add(unit);
            }
            lp.Childs.Add(content);
            return lp;
        }

        /// Saves a new unit; gives it as stored.
        public BusinessItem.BusinessItem Add() => Update();

        /// Saves the unit with its lines and the units inside it; gives it as stored.
        public StorageUnit Update()
        {
            var lp = ToLicensePlate();
            Manager.SaveSU(lp);
            return FindBySUCode(lp.SUCode);
        }

        /// Deletes the unit's rows (header and content).
        public void Remove() => Connection.ExecuteNonquery("DELETE FROM \"@CT_WMS_STU1\" WHERE \"Code\" = @p0; DELETE FROM \"@CT_WMS_OSTU\" WHERE \"Code\" = @p0",
            WMSConnection.Args((string)this["Code"] ?? SUCode));

        /// Sets the status; gives the unit's stored rows.
        public StorageUnloadingHandler.StorageUnitCollection ChangeStatus(string status)
        {
            Manager.UpdateSUStatus(SUCode, status);
            var collection = new StorageUnloadingHandler.StorageUnitCollection();
            collection.Load(FindBySUCode(SUCode), SUManager.LinesTable);
            return collection;
        }

        /// Closes the unit with the values of close; the listed plates inside take their values too. closeChildren: the units inside are
        /// closed as well; takeOut: the listed plates are taken out of the unit before it is closed.
        public StorageUnit Close(bool closeChildren, bool takeOut, IDictionary<string, object> close, List<LicensePlate> licensePlates)
        {
            this.JoinFrom(close);
            foreach (var lp in licensePlates ?? new List<LicensePlate>())
            {
                var child = Children.FirstOrDefault(c => Equals(c["Code"], lp["Code"]));
                if (child == null) continue;
                child.Header.JoinFrom(lp.Header);
                if (takeOut)
                {
                    Children.Remove(child);
                    child["Parent"] = "";
                    child.Update();
                }
            }
            Update();
            Manager.CloseSU(this, closeChildren);
            return FindBySUCode(SUCode);
        }

        /// The unit for the client: its values, content lines and the units inside it.
        public BusinessItem.BusinessItem ToBusinessItem()
        {
            var bi = MapToBusinessItem();
            bi.LicensePlates.AddRange(Children);
            return bi;
        }

        /// The unit for the client without the units inside it.
        public BusinessItem.BusinessItem MapToBusinessItem()
        {
            var bi = new BusinessItem.BusinessItem { Header = new BusinessProperties(Header), UserFields = UserFields };
            bi["Type"] = Type.ToString();
            bi.Childs.Add(new SubBusinessItem { Id = "Content", Properties = Lines.Select(l => l.ToRow()).ToList() });
            return bi;
        }

        /// This unit (a plate inside owner) takes the values of the saved plate.
        public void UpdateDependencies(StorageUnit owner, StorageUnitType type, StorageUnit updated)
        {
            if (updated != null) Header.JoinFrom(updated.Header);
            Type = type;
            this["Parent"] = owner.SUCode;
        }
    }
}
