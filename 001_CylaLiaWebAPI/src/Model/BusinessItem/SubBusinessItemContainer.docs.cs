using System;
using System.Linq;
using CylaLia.Base;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The store API's view of a line (ReturnPOController.20): its container (a storage unit content's lines) and its storage unit row.
    public partial class SubBusinessItemContainer
    {
        /// The lines the line's Container value (a line) holds.
        [Newtonsoft.Json.JsonIgnore]
        public BusinessItemContainer Container
        {
            get => BusinessItemContainer.Of(Properties, "Container");
            set => BusinessItemContainer.Keep(Properties, "Container", value);
        }

        public void Set(string name, object value) => SetValue(name, value);

        /// A deep copy of the line.
        public T Clone<T>() where T : SubBusinessItemContainer => (T)Clone();

        /// The line as a storage unit content row of the given quantity: its values with Quantity 0, OpenQuantity and OnHandQty the
        /// quantity, BinAbs its bin, and its Container holding a copy of it as the one line.
        public SimpleBusinessItem ToSUCode(decimal quantity)
        {
            var row = new SimpleBusinessItem { Header = new BusinessProperties(Properties.Where(p => !string.Equals(p.Name, "Container", StringComparison.InvariantCultureIgnoreCase))) };
            row.Header.SetValue("BinAbs", GetValue<int>("BinAbsEntry", GetValue<int>("BinAbs")));
            row.Header.SetValue("OpenQuantity", (double)quantity);
            row.Header.SetValue("OnHandQty", (double)quantity);
            row.Header.SetValue("Location", GetValue<string>("BinCode", GetValue<string>("WhsCode")) ?? "");
            var line = new SubBusinessItemContainer { Properties = new BusinessProperties(row.Header.Select(p => new BusinessProperty(p.Name, (object)p.Value))) };
            line["Quantity"] = 0.0;
            var holder = new SubBusinessItemContainer();
            holder.SubLines.Add(line);
            row.Header.SetValue("Container", holder);
            return row;
        }

        /// The reason a storage unit row cannot be returned: the unit is not open; "" when it can.
        public string SU_AlreadyUsedIfNotReturn()
        {
            string status = GetValue<string>("Status", "O");
            return status == "O" ? "" : $"{Localizers.L("ErrLicPlateAlreadyUsed")}: {GetValue<string>("SUCode")} ({status})";
        }
    }
}
