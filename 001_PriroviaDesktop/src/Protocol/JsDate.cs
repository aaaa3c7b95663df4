using System.Globalization;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Protocol;

/// <summary>
/// JavaScript Date on ISO text: Date.parse and toISOString, in milliseconds since the epoch.
/// </summary>
public static partial class JsDate
{
    // The largest time value a Date holds, 100,000,000 days either side of the epoch.
    private const double MaxTime = 8.64e15;
    private const long DayMs = 86_400_000;

    /// <summary>
    /// Date.parse of the ECMAScript date-time format (YYYY, ±YYYYYY, -MM, -DD, THH:mm, :ss, .sss,
    /// Z or ±HH:mm). As in V8, a day up to 31 rolls into the next month, T and Z may be lower
    /// case and any number of fraction digits is read to the millisecond; a date alone is UTC and
    /// a date-time with no offset is local time. Other text, which V8 reads with its legacy
    /// parser, is NaN here.
    /// </summary>
    public static double Parse(string? text)
    {
        if (text is null || IsoPattern().Match(text) is not { Success: true } match) return double.NaN;
        int Part(int group, int fallback) =>
            match.Groups[group].Success ? int.Parse(match.Groups[group].ValueSpan, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture) : fallback;
        if (match.Groups[1].Value == "-000000") return double.NaN;
        var (year, month, day) = (Part(1, 0), Part(2, 1), Part(3, 1));
        var (hour, minute, second) = (Part(4, 0), Part(5, 0), Part(6, 0));
        var fraction = match.Groups[7].Success ? int.Parse(match.Groups[7].ValueSpan[..Math.Min(3, match.Groups[7].Length)].ToString().PadRight(3, '0'), CultureInfo.InvariantCulture) : 0;
        if (month is < 1 or > 12 || day is < 1 or > 31 || minute > 59 || second > 59
            || hour > 24 || hour == 24 && (minute != 0 || second != 0 || fraction != 0)) return double.NaN;
        double time = DaysFromCivil(year, month, 1) * DayMs + (day - 1) * DayMs + ((hour * 60L + minute) * 60 + second) * 1000 + fraction;
        var zone = match.Groups[8];
        if (zone.Success && zone.Length > 1)
        {
            var (offsetHours, offsetMinutes) = (int.Parse(zone.ValueSpan[1..3], CultureInfo.InvariantCulture), int.Parse(zone.ValueSpan[4..], CultureInfo.InvariantCulture));
            if (offsetHours > 23 || offsetMinutes > 59) return double.NaN;
            time -= (zone.Value[0] == '-' ? -1 : 1) * (offsetHours * 60 + offsetMinutes) * 60_000d;
        }
        else if (!zone.Success && match.Groups[4].Success)
        {
            // A date-time with no offset is wall time in the local zone.
            var local = DateTime.SpecifyKind(DateTime.UnixEpoch.AddMilliseconds(Math.Clamp(time, -62135596800000d, 253402300799999d)), DateTimeKind.Unspecified);
            time -= TimeZoneInfo.Local.GetUtcOffset(local).TotalMilliseconds;
        }
        return Math.Abs(time) <= MaxTime ? time : double.NaN;
    }

    /// <summary>
    /// new Date(ms).toISOString(): yyyy-MM-ddTHH:mm:ss.fffZ, the year as ±YYYYYY outside 0 to
    /// 9999. A fraction of a millisecond is cut toward zero; NaN, infinities and times beyond
    /// ±8.64e15 throw, as the RangeError of JavaScript.
    /// </summary>
    public static string ToIsoString(double ms)
    {
        if (!double.IsFinite(ms) || Math.Abs(ms) > MaxTime) throw new ArgumentOutOfRangeException(nameof(ms), "Invalid time value");
        var time = (long)Math.Truncate(ms);
        var days = Math.DivRem(time, DayMs, out var rest);
        if (rest < 0) { days--; rest += DayMs; }
        var (year, month, day) = CivilFromDays(days);
        var yearText = year is >= 0 and <= 9999
            ? year.ToString("D4", CultureInfo.InvariantCulture)
            : (year < 0 ? "-" : "+") + Math.Abs(year).ToString("D6", CultureInfo.InvariantCulture);
        return string.Create(CultureInfo.InvariantCulture,
            $"{yearText}-{month:D2}-{day:D2}T{rest / 3_600_000:D2}:{rest / 60_000 % 60:D2}:{rest / 1000 % 60:D2}.{rest % 1000:D3}Z");
    }

    /// <summary>
    /// The time of a timestamp in the one fixed form that toISOString writes
    /// (2024-01-02T03:04:05.678Z), or null for any other text.
    /// </summary>
    public static double? FixedTime(string? text) =>
        text is not null && FixedPattern().IsMatch(text) && Parse(text) is var time && !double.IsNaN(time) ? time : null;

    // Days from 1970-01-01 in the proleptic Gregorian calendar, for any year.
    private static long DaysFromCivil(long year, long month, long day)
    {
        year -= month <= 2 ? 1 : 0;
        var era = (year >= 0 ? year : year - 399) / 400;
        var yearOfEra = year - era * 400;
        var dayOfYear = (153 * (month + (month > 2 ? -3 : 9)) + 2) / 5 + day - 1;
        var dayOfEra = yearOfEra * 365 + yearOfEra / 4 - yearOfEra / 100 + dayOfYear;
        return era * 146097 + dayOfEra - 719468;
    }

    private static (long Year, long Month, long Day) CivilFromDays(long days)
    {
        days += 719468;
        var era = (days >= 0 ? days : days - 146096) / 146097;
        var dayOfEra = days - era * 146097;
        var yearOfEra = (dayOfEra - dayOfEra / 1460 + dayOfEra / 36524 - dayOfEra / 146096) / 365;
        var dayOfYear = dayOfEra - (365 * yearOfEra + yearOfEra / 4 - yearOfEra / 100);
        var monthPart = (5 * dayOfYear + 2) / 153;
        var day = dayOfYear - (153 * monthPart + 2) / 5 + 1;
        var month = monthPart + (monthPart < 10 ? 3 : -9);
        return (yearOfEra + era * 400 + (month <= 2 ? 1 : 0), month, day);
    }

    [GeneratedRegex(@"^([+-][0-9]{6}|[0-9]{4})(?:-([0-9]{2})(?:-([0-9]{2}))?)?(?:[Tt]([0-9]{2}):([0-9]{2})(?::([0-9]{2})(?:\.([0-9]+))?)?([Zz]|[+-][0-9]{2}:[0-9]{2})?)?\z")]
    private static partial Regex IsoPattern();

    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z\z")]
    private static partial Regex FixedPattern();
}
