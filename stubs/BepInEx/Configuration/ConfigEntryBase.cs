// Stand-in for BepInEx.Configuration.ConfigEntryBase: a bound setting, untyped, with its text form in the .cfg file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public void SetSerializedValue(string value)
        {
            // A value that can't be read leaves the setting as it is, as BepInEx does.
            try { BoxedValue = Parse(value, SettingType); }
            catch (Exception) { }
        }

        // Sets the value read from the file at bind time, without raising SettingChanged or saving.
        internal abstract void Load(string value);

        internal string Serialized() => Format(BoxedValue, SettingType);

        internal static string Format(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Enums (KeyCode and the plug-in's own) are stored by member name.
        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // Strings keep to one line in the file.
        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append(c).Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
