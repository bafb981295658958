// Stand-in for BepInEx.Configuration.ConfigEntry<T>: a typed setting that clamps, saves and reports real changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                // Only a real change is reported (and saved).
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Load(string value)
        {
            // Unparsable text is dropped silently, where BepInEx logs a warning; loading here also
            // raises no SettingChanged.
            try { _value = Clamp((T)Parse(value, typeof(T))); }
            catch (Exception) { }
        }

        private T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}
