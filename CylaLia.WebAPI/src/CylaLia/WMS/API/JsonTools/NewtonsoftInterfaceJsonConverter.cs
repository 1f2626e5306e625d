/*
 * Reads a value declared as interface T: it loads the JSON, resolves the class named in "$type" to
 * an implementation of T, and deserializes into that class. JSON null gives null, and writing is
 * left to the serializer's default.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLia.WMS.API.JsonTools
{
    /// Reads a value of interface type T: the JSON names its class in "$type" (full or short name), which must implement T.
    public class NewtonsoftInterfaceJsonConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(T);
        /// <summary>
        /// With CanWrite false, Newtonsoft writes these values itself and never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null) return null;
            var name = (string)token["$type"];
            // Type.GetType handles full, assembly-qualified names. Failing that, every loaded
            // assembly is scanned for a non-abstract implementation of T whose full or short name
            // equals the name, and the first one found wins. Assemblies whose types can't be
            // loaded are skipped.
            var type = name == null ? null : Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && (t.FullName == name || t.Name == name));
            // Also rejects a missing "$type" and a class found by Type.GetType that doesn't
            // implement T.
            if (type == null || !typeof(T).IsAssignableFrom(type)) throw new JsonSerializationException("No implementation of " + typeof(T).Name + " named '" + name + "'");
            // CanConvert matches only T itself, so deserializing the concrete class does not
            // re-enter this converter.
            return token.ToObject(type, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
