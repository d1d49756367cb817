using System.Globalization;
using Cyvovel.Infra.Interfaces;

namespace Cyvovel.Infra.ExpressionResolver.Cyvovel;

public static class ExpressionDateUtils
{
    /// <summary>
    /// Turns a configured date format into a .NET one: day and year letters may be written in capitals
    /// ("DD/MM/YYYY" gives "dd/MM/yyyy"). An empty format gives the current culture's short date pattern.
    /// </summary>
    public static string TryGetEngineDateFormat(string dateFormat)
    {
        if (string.IsNullOrWhiteSpace(dateFormat))
        {
            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        }

        return dateFormat.Trim().Replace('D', 'd').Replace('Y', 'y');
    }

    public static string FormatDate(DateTime date, ISystemSettings settings)
    {
        return date.ToString(TryGetEngineDateFormat(settings?.DateFormat), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Uses the configured time format, or the current culture's short time pattern when none is set.
    /// </summary>
    public static string FormatTime(TimeOnly time, ISystemSettings settings)
    {
        var timeFormat = string.IsNullOrWhiteSpace(settings?.TimeFormat)
            ? CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern
            : settings.TimeFormat;
        return time.ToString(timeFormat, CultureInfo.CurrentCulture);
    }
}
