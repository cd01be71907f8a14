// Stand-in for BepInEx.Configuration's acceptable values: a range or a list, with clamp and check.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        // Equal bounds are accepted in this stub, while BepInEx throws unless minValue is strictly
        // lower than maxValue.
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override bool IsValid(object value) => value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {Convert.ToString(MinValue, CultureInfo.InvariantCulture)} to {Convert.ToString(MaxValue, CultureInfo.InvariantCulture)}";
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
        AcceptableValues = acceptableValues;
    }

    public virtual T[] AcceptableValues { get; }

    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

    public override string ToDescriptionString() =>
        "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
}
