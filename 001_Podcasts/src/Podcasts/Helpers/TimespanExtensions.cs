using Podcasts.i18n;

namespace System;

/// <summary>
/// TimeSpan extensions.
/// </summary>
public static class TimespanExtensions
{
    /// <summary>
    /// Converts the given value to a human readable/sayable string.
    /// E.g. 1 Hour, 15 Minutes.
    /// </summary>
    /// <param name="value">Value to parse.</param>
    /// <param name="shortImmediately">Whether hours and minutes use their short unit names even without a larger unit before them.</param>
    /// <returns>Human readable string.</returns>
    public static string ToHumanReadableTimeSpanString ( this TimeSpan value, bool shortImmediately = false )
    {
        var parsedString = string.Empty;

        var isShortVersionOfUnit = shortImmediately;

        // Whole days only; the value is then reduced by them so the hour count is the remainder.
        // For 1.5 days, days = 1 and hours = 12, not 36.
        var days = ( int )value.TotalDays;
        if ( days >= 1 )
        {
            parsedString = $"{days} {Translations.Day}{( days > 1 ? "s" : string.Empty )}";
            value = value.Add ( TimeSpan.FromDays ( -1 * days ) );
            isShortVersionOfUnit = true;
        }

        var hours = ( int )value.TotalHours;
        if ( hours >= 1 )
        {
            if ( days >= 1 )
                parsedString += ", ";

            // After a larger unit has been written, the short unit name is used and gets no plural
            // "s". The "s" applies only to the long form.
            var hourTranslation = isShortVersionOfUnit ? Translations.SmallHour : Translations.Hour + ( hours > 1 ? "s" : string.Empty );
            parsedString += $"{hours} {hourTranslation}";
            value = value.Add ( TimeSpan.FromHours ( -1 * hours ) );
            isShortVersionOfUnit = true;
        }

        var minutes = ( int )value.TotalMinutes;
        if ( minutes >= 1 )
        {
            if ( hours >= 1 || days >= 1 )
                parsedString += ", ";

            var minuteTranslation = isShortVersionOfUnit ? Translations.SmallMinute : Translations.Minute + ( minutes > 1 ? "s" : string.Empty );
            parsedString += $"{minutes} {minuteTranslation}";
            isShortVersionOfUnit = true;
        }

        // Spans under one minute, including negative ones, give zero minutes with the singular
        // unit name.
        if ( string.IsNullOrEmpty ( parsedString ) )
            parsedString = 0 + " " + Translations.Minute;

        return parsedString;
    }

    /// <summary>
    /// Converts the given value to a human readable/sayable string in a shorter version.
    /// E.g. 1h, 15m.
    /// </summary>
    /// <param name="value">Value to parse.</param>
    /// <param name="includeSec">Whether the remaining seconds are appended.</param>
    /// <returns>Human readable string.</returns>
    public static string ToSmallHumanReadableTimeSpanString ( this TimeSpan value, bool includeSec = false )
    {
        var parsedString = string.Empty;

        // There is no day unit here, so hours can exceed 24. For 26.5 hours this gives 26 hours
        // and 30 minutes.
        var hours = ( int )value.TotalHours;
        if ( hours >= 1 )
        {
            parsedString += hours.ToString () + Translations.SmallHour;
            value = value.Add ( TimeSpan.FromHours ( -1 * hours ) );
        }

        var minutes = ( int )value.TotalMinutes;
        if ( minutes >= 1 )
        {
            parsedString += minutes.ToString () + Translations.SmallMinute;
            value = value.Add ( TimeSpan.FromMinutes ( -1 * minutes ) );
        }

        if ( includeSec )
        {
            // Seconds are truncated, so only whole seconds left after the minutes are shown.
            var seconds = ( int )value.TotalSeconds;
            if ( seconds >= 1 )
                parsedString += $"{seconds}s";
        }

        return parsedString;
    }
}
