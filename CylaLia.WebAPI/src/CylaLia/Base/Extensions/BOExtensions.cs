using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.StorageUnit;
using Newtonsoft.Json.Linq;

namespace CylaLia.Base.Extensions
{
    /// Values and items of the SU document API: plain values, merging, the plain form given to the client.
    public static class BOExtensions
    {
        private static object Plain(object value) => value is JValue j ? j.Value : value;

        public static string ToValueString(this object value) => Convert.ToString(Plain(value) ?? "", CultureInfo.InvariantCulture);

        public static int ToValueInt(this object value) => BusinessProperty.Convert<int>(Plain(value));

        /// Whether the value is null or empty (an empty text or list).
        public static bool IsObjectNull(this object value)
        {
            value = Plain(value);
            return value == null || value is string s && s.Length == 0 || value is ICollection c && c.Count == 0;
        }

        /// Sets each of source's values on target.
        public static void JoinFrom(this BusinessProperties target, BusinessProperties source)
        {
            foreach (var p in source) target.SetValue(p.Name, (object)p.Value);
        }

        public static void JoinFrom(this WebAPI.Model.BusinessItem.BusinessItem target, WebAPI.Model.BusinessItem.BusinessItem source) => target.Header.JoinFrom(source.Header);

        public static void JoinFrom(this WebAPI.Model.BusinessItem.BusinessItem target, IDictionary<string, object> source)
        {
            foreach (var p in source) target.Header.SetValue(p.Key, p.Value);
        }

        /// The item as plain values: its header values by name with its lines, sub units and sub elements.
        public static object ToPlainObject(this WebAPI.Model.BusinessItem.BusinessItem item)
        {
            var plain = item.Header.GroupBy(p => p.Name).ToDictionary(g => g.Key, g => Plain((object)g.Last().Value));
            if (item is StorageUnit su)
            {
                plain["Lines"] = su.Lines.Select(l => l.ToPlainObject()).ToList();
                plain["Children"] = su.Children.Select(c => c.ToPlainObject()).ToList();
            }
            else plain["Lines"] = item.Lines.Select(l => l.Properties.GroupBy(p => p.Name).ToDictionary(g => g.Key, g => Plain((object)g.Last().Value))).ToList();
            if (item.LicensePlates.Count > 0) plain["LicensePlates"] = item.LicensePlates.Select(l => l.ToPlainObject()).ToList();
            if (item.SubElements.Count > 0) plain["SubElements"] = item.SubElements.Select(e => e.ToPlainObject()).ToList();
            return plain;
        }

        /// The answer with the value as JSON written with these settings.
        public static System.Net.Http.HttpResponseMessage CreateResponse(this System.Net.Http.HttpRequestMessage request, System.Net.HttpStatusCode status, object value,
            Newtonsoft.Json.JsonSerializerSettings settings) =>
            request.CreateResponse(status, value, (System.Net.Http.Formatting.MediaTypeFormatter)new System.Net.Http.Formatting.JsonMediaTypeFormatter { SerializerSettings = settings });

        /// Saves the storage unit one of whose plates was changed; gives it as stored.
        public static StorageUnit UpdateStorageUnit(this LicensePlate plate, StorageUnit su) => su.Update();

        /// Saves the plate (a unit inside another); gives it as stored.
        public static StorageUnit UpdateLicensePlate(this LicensePlate plate) => (plate as StorageUnit ?? StorageUnit.From(plate)).Update();

        /// Sets the flags of what the client may do with the item: EnableAddItem while it is not closed.
        public static void EnableProperties(this WebAPI.Model.BusinessItem.BusinessItem item) => item["EnableAddItem"] = item.GetValue<string>("Status") != "C";
    }
}
