using System;
using System.Linq.Expressions;

namespace CylaLia.Base.Extensions
{
    /// Property names read from lambdas (o => o.X), so the names of business item values follow the interfaces that declare them.
    public static class Properties
    {
        public static string GetPropertyName<T>(Expression<Func<T, object>> property)
        {
            var body = property.Body is UnaryExpression boxed ? boxed.Operand : property.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
