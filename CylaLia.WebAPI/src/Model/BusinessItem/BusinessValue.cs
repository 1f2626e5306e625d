/*
 * Wraps a single header value so it can flow into typed variables through implicit conversions.
 * Each conversion out goes through BusinessProperty.Convert, so blank strings, JSON tokens and
 * invariant-culture numbers are treated as they are elsewhere.
 */
using System;
using System.Globalization;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// One value of a BusinessHeader, converted (invariant culture) to the type it is read as.
    public struct BusinessValue
    {
        public BusinessValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public T As<T>() => BusinessProperty.Convert<T>(Value);

        /// <summary>
        /// Reading a null value does not throw: it gives null, 0 or DateTime.MinValue depending on
        /// the target type.
        /// </summary>
        public static implicit operator string(BusinessValue v) => v.As<string>();
        public static implicit operator int(BusinessValue v) => v.As<int>();
        public static implicit operator int?(BusinessValue v) => v.As<int?>();
        public static implicit operator double(BusinessValue v) => v.As<double>();
        public static implicit operator DateTime(BusinessValue v) => v.As<DateTime>();

        public static implicit operator BusinessValue(string v) => new BusinessValue(v);
        public static implicit operator BusinessValue(int v) => new BusinessValue(v);
        public static implicit operator BusinessValue(int? v) => new BusinessValue(v);
        public static implicit operator BusinessValue(double v) => new BusinessValue(v);
        public static implicit operator BusinessValue(DateTime v) => new BusinessValue(v);

        /// <summary>
        /// A null value prints as an empty string.
        /// </summary>
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}
