using Force.DeepCloner;

namespace CylaLia.WebAPI.Model.ExtensionMethods
{
    public static class CloneExtensions
    {
        /// A deep copy, so that work on it leaves the original as it was.
        public static T InternalClone<T>(this T value) => value.DeepClone();
    }
}
