// Stand-in for BepInEx (the mod loader can't be had here): the converter between setting values and the text in the config file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub converts only strings, bools, decimals, enums and numeric primitives, unlike
        /// BepInEx, which also handles Unity types such as Color and vectors.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type == typeof(decimal) || type.IsEnum
                || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr) && type != typeof(char));
        }

        public static string ConvertToString(object value, Type type)
        {
            if (!CanConvert(type)) throw new InvalidOperationException("Cannot convert from type " + type);
            if (type == typeof(string)) return (string)value ?? "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            var format = type == typeof(float) || type == typeof(double) ? "R" : null;
            return ((IFormattable)value).ToString(format, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (!CanConvert(type)) throw new InvalidOperationException("Cannot convert to type " + type);
            if (type == typeof(string)) return value;
            if (value == null) throw new ArgumentNullException(nameof(value));
            value = value.Trim();
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) value = value.Replace(',', '.');
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
