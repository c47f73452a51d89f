// Stand-in for BepInEx.Configuration: ConfigFile.Bind, ConfigEntry with SettingChanged, ConfigDescription
// and AcceptableValueRange clamping. Values are kept in memory.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // There is no check that the minimum is below the maximum, which BepInEx enforces by
            // throwing ArgumentException.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(Type settingType, object defaultValue, ConfigDescription description)
        {
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text form, as a configuration manager does.</summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromString(null, CultureInfo.InvariantCulture, value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath) => ConfigFilePath = configPath;
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Any section, key and type are accepted here, while BepInEx throws ArgumentException
            // for names with characters such as '=' or '[' and for types its TOML converter cannot
            // handle.
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            _entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }
}
