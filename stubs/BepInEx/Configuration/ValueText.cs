// Stand-in for BepInEx (BepInEx.dll): ValueText, how setting values are written to and read from the config file
// (bool, float, int, string and enums by name). Not the real mod loader.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    internal static class ValueText
    {
        internal static bool Supports(Type type)
        {
            return type == typeof(bool) || type == typeof(float) || type == typeof(int) || type == typeof(string) || type.IsEnum;
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                default: return value.ToString();   // strings as they are, enums by name
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null) { return false; }
            text = text.Trim();
            if (type == typeof(string)) { value = text; return true; }
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) { return false; }
                value = b;
                return true;
            }
            if (type == typeof(float))
            {
                // Non-finite numbers count as unparseable so they never reach a position or size.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f) || float.IsInfinity(f))
                {
                    return false;
                }
                value = f;
                return true;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) { return false; }
                value = i;
                return true;
            }
            if (type.IsEnum)
            {
                object parsed;
                try { parsed = Enum.Parse(type, text, true); }
                catch (ArgumentException) { return false; }
                catch (OverflowException) { return false; }
                // Rejects numbers that name no member and comma lists.
                if (!Enum.IsDefined(type, parsed)) { return false; }
                value = parsed;
                return true;
            }
            return false;
        }
    }
}
