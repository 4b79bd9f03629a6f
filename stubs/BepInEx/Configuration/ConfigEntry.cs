// Stand-in for BepInEx (BepInEx.dll): ConfigDefinition, ConfigEntryBase and ConfigEntry<T>, one bound setting of a
// config file. Not the real mod loader.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            if (description.AcceptableValues != null && description.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException("The acceptable values of " + definition.Section + "." + definition.Key +
                    " are for " + description.AcceptableValues.ValueType.Name + ", but the setting is " + settingType.Name + ".");
            }
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public object DefaultValue { get; }

        internal Type SettingType { get; }

        internal abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ValueText.Write(BoxedValue);

        // Text that does not parse as the setting's type leaves the value as it was.
        internal void SetSerializedValue(string text)
        {
            // BepInEx logs a warning for text that fails to parse; this stub drops it without a
            // message.
            if (ValueText.TryRead(text, SettingType, out object value)) { BoxedValue = value; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }

        // Setting clamps into the description's acceptable range, if it has one.
        public T Value
        {
            get { return _value; }
            // Unlike BepInEx, a changed value raises no SettingChanged event here; the setter only
            // stores the clamped value.
            set
            {
                AcceptableValueBase range = Description.AcceptableValues;
                _value = range != null && value != null ? (T)range.Clamp(value) : value;
            }
        }

        internal override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
