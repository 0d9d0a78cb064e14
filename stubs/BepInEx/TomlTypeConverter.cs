// Stand-in for BepInEx's TomlTypeConverter: text forms of the value types the plugin binds (invariant culture).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Binding any other type throws in this stub, while BepInEx's converter also handles types
        /// such as byte, decimal, Color and Vector3.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double) || type.IsEnum || type == typeof(KeyboardShortcut);

        internal static string ConvertToString(object value, Type type)
        {
            // This stub escapes only backslashes, line breaks and tabs; BepInEx also escapes quote
            // marks and other control characters.
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {type}");
        }

        internal static object ConvertToValue(string value, Type type)
        {
            value = value ?? "";
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            throw new InvalidOperationException($"Cannot convert to type {type}");
        }

        // Backslashes and line breaks are escaped so every value stays on its one line.
        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
                char next = text[++i];
                switch (next)
                {
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case '\\': result.Append('\\'); break;
                    default: result.Append('\\').Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
