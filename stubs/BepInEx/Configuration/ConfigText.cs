// Stand-in for BepInEx: how setting values are written in the config file and read back.
using System;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal static class ConfigText
    {
        public static string Write<T>(T value)
        {
            object v = value;
            switch (v)
            {
                case bool b:
                    return b ? "true" : "false";
                case int i:
                    return i.ToString(CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString(CultureInfo.InvariantCulture);
                case string s:
                    return s;
                case Enum e:
                    return e.ToString();
                case Color c:
                    return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
                case KeyboardShortcut k:
                    return k.ToString();
            }
            // BepInEx also converts further types, such as double and Vector3; in this stub, any
            // type not listed above throws.
            throw new NotSupportedException("Settings of type " + typeof(T).Name + " are not supported.");
        }

        // The value written as text, or the fallback when the text does not parse.
        public static T Read<T>(string text, T fallback)
        {
            Type type = typeof(T);
            object v = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool b))
            {
                v = b;
            }
            else if (type == typeof(int)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                v = i;
            }
            else if (type == typeof(float)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                v = f;
            }
            else if (type == typeof(string))
            {
                v = text;
            }
            else if (type.IsEnum)
            {
                // A number or a comma-joined list of flags does not read as an enum here, so the
                // fallback is kept. BepInEx reads enums with Enum.Parse, which accepts both.
                v = EnumByName(type, text);
            }
            else if (type == typeof(Color) && text.Length == 8
                && uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgba))
            {
                v = new Color((rgba >> 24) / 255f, ((rgba >> 16) & 0xFF) / 255f,
                    ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            }
            else if (type == typeof(KeyboardShortcut))
            {
                // Only a single key name is read; BepInEx's KeyboardShortcut also reads modifier
                // keys joined with "+".
                object key = EnumByName(typeof(KeyCode), text);
                if (key != null)
                {
                    v = new KeyboardShortcut((KeyCode)key);
                }
            }
            return v != null ? (T)v : fallback;
        }

        // The member with this name (any case), or null; numbers are not names.
        private static object EnumByName(Type type, string name)
        {
            foreach (string member in Enum.GetNames(type))
            {
                if (string.Equals(member, name, StringComparison.OrdinalIgnoreCase))
                {
                    return Enum.Parse(type, member);
                }
            }
            return null;
        }

        private static string Hex(float channel)
        {
            return Math.Clamp(Mathf.RoundToInt(channel * 255f), 0, 255).ToString("X2", CultureInfo.InvariantCulture);
        }
    }
}
