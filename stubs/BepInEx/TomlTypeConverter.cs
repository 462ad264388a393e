// Stand-in for BepInEx.Configuration.TomlTypeConverter (BepInEx is not available here): the text form of each config value type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static partial class TomlTypeConverter
    {
        /// <summary>
        /// Unity's Vector2, Vector3, Vector4 and Quaternion have no converter in this stub, so Bind
        /// rejects them. BepInEx registers converters for them.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => (bool)o ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s.Trim()) },
            [typeof(byte)] = Number(), [typeof(sbyte)] = Number(), [typeof(short)] = Number(), [typeof(ushort)] = Number(),
            [typeof(int)] = Number(), [typeof(uint)] = Number(), [typeof(long)] = Number(), [typeof(ulong)] = Number(),
            [typeof(float)] = Number(), [typeof(double)] = Number(), [typeof(decimal)] = Number(),
            [typeof(Enum)] = new TypeConverter
            {
                ConvertToString = (o, t) => o.ToString(),
                ConvertToObject = (s, t) => Enum.Parse(t, s.Trim(), true),
            },
            [typeof(Color)] = new TypeConverter { ConvertToString = (o, t) => ColorToHex((Color)o), ConvertToObject = (s, t) => HexToColor(s) },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s),
            },
        };

        private static TypeConverter Number() => new TypeConverter
        {
            ConvertToString = (o, t) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
            ConvertToObject = (s, t) => Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture),
        };

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return Converters[typeof(Enum)];
            Converters.TryGetValue(valueType, out TypeConverter converter);
            return converter;
        }

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (Converters.ContainsKey(type)) return false;
            Converters[type] = converter;
            return true;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static string ConvertToString(object value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return conv.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return conv.ConvertToObject(value, valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        /// <summary>"RRGGBBAA" hex, each channel rounded to a byte.</summary>
        private static string ColorToHex(Color c)
        {
            return Channel(c.r).ToString("X2") + Channel(c.g).ToString("X2") + Channel(c.b).ToString("X2") + Channel(c.a).ToString("X2");
        }

        private static int Channel(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f, MidpointRounding.AwayFromZero);

        /// <summary>Reads "RRGGBB" or "RRGGBBAA", with or without a leading '#'.</summary>
        private static Color HexToColor(string s)
        {
            string hex = s.Trim().TrimStart('#');
            // Only six or eight hex digits are accepted here. BepInEx parses colours through
            // Unity's ColorUtility, which also takes short #RGB and #RGBA forms and colour names
            // such as red.
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Not a colour: " + s);
            uint v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            return new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
