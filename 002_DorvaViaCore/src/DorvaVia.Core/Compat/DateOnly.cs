using System.Globalization;

namespace System;

/// <summary>A calendar date for net48, which has no DateOnly: the members this code uses.</summary>
public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
{
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay));

    public DateTime ToDateTime(TimeOnly time) => new(_dayNumber * TimeSpan.TicksPerDay + time.Ticks);

    public DayOfWeek DayOfWeek => Date.DayOfWeek;

    private DateTime Date => new(_dayNumber * TimeSpan.TicksPerDay);

    public DateOnly AddDays(int days) => new(_dayNumber + days);

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        bool parsed = DateTime.TryParseExact(s, format, provider, style, out var dateTime) && dateTime.TimeOfDay == TimeSpan.Zero;
        result = parsed ? FromDateTime(dateTime) : default;
        return parsed;
    }

    public string ToString(string? format, IFormatProvider? provider) => Date.ToString(format, provider);
    public override string ToString() => Date.ToString("d", CultureInfo.CurrentCulture);

    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => _dayNumber;
    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);

    public static bool operator ==(DateOnly left, DateOnly right) => left._dayNumber == right._dayNumber;
    public static bool operator !=(DateOnly left, DateOnly right) => left._dayNumber != right._dayNumber;
    public static bool operator <(DateOnly left, DateOnly right) => left._dayNumber < right._dayNumber;
    public static bool operator <=(DateOnly left, DateOnly right) => left._dayNumber <= right._dayNumber;
    public static bool operator >(DateOnly left, DateOnly right) => left._dayNumber > right._dayNumber;
    public static bool operator >=(DateOnly left, DateOnly right) => left._dayNumber >= right._dayNumber;
}

/// <summary>A time of day for net48: the members this code uses.</summary>
public readonly struct TimeOnly
{
    public static readonly TimeOnly MinValue = default;

    public long Ticks { get; }
}
