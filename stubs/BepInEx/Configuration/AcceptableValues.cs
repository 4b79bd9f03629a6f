// Stand-in for BepInEx (BepInEx.dll): AcceptableValueBase and AcceptableValueRange<T>, the limits a setting's value is
// clamped into. Not the real mod loader.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        internal Type ValueType { get; }

        public abstract object Clamp(object value);

        // The "# Acceptable value range: ..." comment line of the config file.
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) { throw new ArgumentNullException(nameof(minValue)); }
            if (maxValue == null) { throw new ArgumentNullException(nameof(maxValue)); }
            if (minValue.CompareTo(maxValue) > 0) { throw new ArgumentException("minValue must not be greater than maxValue."); }
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            // A float NaN compares below everything, so it clamps to the minimum.
            if (_min.CompareTo(value) > 0) { return _min; }
            if (_max.CompareTo(value) < 0) { return _max; }
            return value;
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ValueText.Write(_min) + " to " + ValueText.Write(_max);
        }
    }
}
