/*
 * Formats dates as year-month-day text and caps error messages at 255 characters.
 */
namespace MES;

public static class Extensions
{
    public static string ToMesDateTime(this DateTime dateTime)
    {
        return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }
    public static string ToMesDate(this DateTime dateTime)
    {
        return dateTime.ToString("yyyy-MM-dd");
    }

    public static string? TrimErrorMessage(this string? str)
    {
        if (str == null) return null;
        // A 300-character message keeps its first 255 characters; null stays null.
        if (str.Length > 255) return str.Substring(0, 255);
        return str;
    }
}
