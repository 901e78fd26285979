using System.Globalization;

namespace Talrenia.Common.Helpers
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Reads a public instance property by name.
        /// </summary>
        public static T ReflectionGetValue<T>(this object value, string propertyName)
        {
            return (T)value.GetType().GetProperty(propertyName).GetValue(value);
        }

        /// <summary>
        /// Converts a value to the given type: null stays null, Nullable&lt;T&gt; converts to T, enums
        /// are read from their names or numbers, and IConvertible values convert with the invariant
        /// culture.
        /// </summary>
        public static object ChangeType(this object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
