using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>Turns raw values into something a person reads: Persian digits, Jalali dates, day names, friendly durations.</summary>
public static class Format
{
    /// <summary>Change European digits in a value to Persian ones.</summary>
    public static string Digits(string text) =>
        string.IsNullOrEmpty(text) ? text : new string(text.Select(c => c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c).ToArray());

    /// <summary>Format a 9-digit ID in three groups.</summary>
    public static string Id(string id) =>
        id.Length == 9 && id.All(char.IsDigit) ? $"{id[..3]} {id.Substring(3, 3)} {id[6..]}" : id;

    /// <summary>A rating, always to one decimal place.</summary>
    public static string Rating(decimal rating) => rating.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>A rating or a dash, when the person has no rating yet.</summary>
    public static string RatingOrDash(decimal? rating) => rating is null ? Loc.T("Value_NoRating") : Loc.T("Fmt_Rating", Rating(rating.Value));

    /// <summary>The outcome a person's group and sub-group stand for, or null where there is none.</summary>
    public static string? OutcomeCategory(string? group, string? sub) => OutcomeCatalog.Label(group, sub);

    /// <summary>Each outcome a person lists, in the order they chose, or null where there is none.</summary>
    public static string? OutcomeCategories(IReadOnlyList<SessionCategoryDto>? categories, string? group, string? sub)
    {
        var names = OutcomeCatalog.Labels(categories, group, sub);
        // Names are joined with the Arabic-script comma, to match the Persian text around them.
        return names.Count == 0 ? null : string.Join("، ", names);
    }

    /// <summary>A duration, rounded to whole minutes.</summary>
    public static string Minutes(double minutes)
    {
        // Zero or a negative duration reads as zero minutes, not as "less than a minute".
        if (minutes <= 0) return Loc.T("Fmt_Minutes", 0);
        if (minutes < 1) return Loc.T("Fmt_LessThanMinute");
        // Rounding comes before the hour split, so 59.6 rounds to 60 and reads as one hour, and
        // 125 reads as 2 hours 5 minutes.
        var whole = (int)Math.Round(minutes);
        if (whole >= 60) return whole % 60 == 0 ? Loc.T("Fmt_Hours", whole / 60) : Loc.T("Fmt_HoursMinutes", whole / 60, whole % 60);
        return Loc.T("Fmt_Minutes", whole);
    }

    /// <summary>How old something is: now, minutes, hours or days.</summary>
    public static string Age(TimeSpan age) => age.TotalMinutes < 1 ? Loc.T("Time_Now")
        : age.TotalHours < 1 ? Loc.T("Time_Minutes", (int)age.TotalMinutes)
        : age.TotalDays < 1 ? Loc.T("Time_Hours", (int)age.TotalHours)
        : Loc.T("Time_Days", (int)age.TotalDays);

    /// <summary>
    /// One calendar instance serves every Jalali conversion in this class.
    /// </summary>
    private static readonly PersianCalendar JalaliCalendar = new();

    /// <summary>A UTC instant as a Jalali date and the time of day, in the computer's own zone.</summary>
    public static string DateTimeLocal(DateTime utc)
    {
        // Forcing the kind makes a Local or Unspecified value count as UTC before conversion.
        var when = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        // Invariant formatting keeps European digits; Digits can turn them Persian afterwards.
        return FormattableString.Invariant($"{JalaliCalendar.GetYear(when):0000}/{JalaliCalendar.GetMonth(when):00}/{JalaliCalendar.GetDayOfMonth(when):00} {when:HH:mm}");
    }

    /// <summary>The row of a day in a week starting on Saturday, the first day of the Iranian week: Saturday zero, through Friday six.</summary>
    public static int WeekdayIndex(DateOnly date) => ((int)date.DayOfWeek + 1) % 7;

    /// <summary>The name of a weekday, counting a week that opens on Saturday: Saturday zero, through Friday six.</summary>
    public static string WeekdayName(int index) => Loc.T("Day_" + index);

    /// <summary>Why a past call stopped, in a word, falling back to the plain reason where no short word is known.</summary>
    public static string EndReason(string? code) => string.IsNullOrEmpty(code) || !Loc.Has("EndShort_" + code)
        ? Loc.Reason(code)
        : Loc.T("EndShort_" + code);

    /// <summary>Why a stored call stopped: "ended" and "peer_left" take the short words, any other code the plain reason.</summary>
    public static string StoredReason(string? code) => code is "ended" or "peer_left" ? EndReason(code) : Loc.Reason(code);

    /// <summary>The name of a weekday.</summary>
    public static string WeekdayName(DateOnly date) => WeekdayName(WeekdayIndex(date));

    /// <summary>A date in the Iranian calendar.</summary>
    public static (int Year, int Month, int Day) Jalali(DateOnly date)
    {
        // Midnight is used only to get a DateTime, since the time of day does not change the
        // Jalali date.
        var dt = date.ToDateTime(TimeOnly.MinValue);
        return (JalaliCalendar.GetYear(dt), JalaliCalendar.GetMonth(dt), JalaliCalendar.GetDayOfMonth(dt));
    }

    /// <summary>A date in the Iranian calendar as year/month/day.</summary>
    public static string JalaliDate(DateOnly date)
    {
        var (year, month, day) = Jalali(date);
        return FormattableString.Invariant($"{year:0000}/{month:00}/{day:00}");
    }

    /// <summary>A date typed in the Iranian calendar.</summary>
    public static bool TryParseJalali(string text, out DateOnly day)
    {
        day = default;
        // Any of "/", "-" or "." separates the parts, and empty pieces are dropped, so "1402-5-1"
        // and "1402//5/1" both give three parts.
        var parts = IdText.Normalize(text ?? "").Split(new[] { '/', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !int.TryParse(parts[0], out var year) || !int.TryParse(parts[1], out var month) || !int.TryParse(parts[2], out var dayOfMonth))
            return false;

        try
        {
            // A month or day the Jalali year lacks, such as month 13, throws here and is reported
            // as false.
            day = DateOnly.FromDateTime(JalaliCalendar.ToDateTime(year, month, dayOfMonth, 0, 0, 0, 0));
            return true;
        }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    /// <summary>The name of an Iranian month.</summary>
    public static string MonthName(int jalaliMonth) => Loc.T("Month_" + jalaliMonth);

    /// <summary>The Gregorian day a Jalali year and month start on.</summary>
    public static DateOnly JalaliMonthStart(int year, int month) => DateOnly.FromDateTime(JalaliCalendar.ToDateTime(year, month, 1, 0, 0, 0, 0));

    /// <summary>The Saturday that opens the Iranian week a day falls in.</summary>
    public static DateOnly WeekStart(DateOnly date) => date.AddDays(-WeekdayIndex(date));
}
