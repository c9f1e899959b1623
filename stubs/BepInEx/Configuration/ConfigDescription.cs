// Stand-in for BepInEx: a setting's description and the values it accepts.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description is accepted here; BepInEx throws ArgumentNullException.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);

        // The comment line written above the setting in the file.
        internal abstract string Comment();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue");
            }
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(_min) < 0)
            {
                return _min;
            }
            if (v.CompareTo(_max) > 0)
            {
                return _max;
            }
            return v;
        }

        internal override string Comment()
        {
            return "# Acceptable value range: From " + ConfigText.Write(_min) + " to " + ConfigText.Write(_max);
        }
    }
}
