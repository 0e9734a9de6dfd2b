/*
 * Turns a numeric cell value into display text by choosing one rendering from its number-format id
 * and format code. The checks run in a fixed order: elapsed hours, then dates and times, then
 * percent, then fixed decimals or grouping, and finally General. The readers also call General and
 * OdfDate directly for values that carry no format id. Numbers are written in the invariant
 * culture, and dates and times in the current culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SeldaRia.Viewer;

/// <summary>Formats a raw cell value through its OOXML number format: dates serial→date, percent, fixed decimals, grouping; General for everything else.</summary>
public static class NumberFormat
{
    /// <summary>
    /// Built-in format ids here are treated as dates even when the code string is empty.
    /// TimeOnlyIds is the subset that suppresses the date part.
    /// </summary>
    private static readonly HashSet<int> DateIds = [14, 15, 16, 17, 18, 19, 20, 21, 22, 27, 30, 36, 45, 46, 47, 50, 57];
    private static readonly HashSet<int> TimeOnlyIds = [18, 19, 20, 21, 45, 46, 47];

    /// <summary>
    /// Quoted text and bracketed parts are removed before the letter checks, so a literal label or
    /// a color tag cannot make a number look like a date. Because of that, the elapsed-hours test
    /// reads the raw code instead.
    /// </summary>
    public static string Format(double v, int id, string code, bool date1904 = false)
    {
        // Strip quoted literals, brackets, escapes; lowercase.
        string fmt = Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "").ToLowerInvariant();
        // An elapsed-hours marker such as [h] shows the whole duration in hours rather than a time of day.
        if ((id == 46 || Regex.IsMatch(code, @"\[[hH]+\]")) && v is >= 0 and < 2_958_466)
        {
            // For example, v = 1.5 gives 129600 seconds, so hm is "36:00", or "36:00:00" when
            // seconds are shown.
            long secs = (long)Math.Round(v * 86400);
            string hm = (secs / 3600).ToString(CultureInfo.InvariantCulture) + ":" + (secs / 60 % 60).ToString("00", CultureInfo.InvariantCulture);
            return id == 46 || fmt.Contains('s') ? hm + ":" + (secs % 60).ToString("00", CultureInfo.InvariantCulture) : hm;
        }
        // A bare "m" could mean month or minute, so it counts only when an h or s is also present.
        bool looksDate = DateIds.Contains(id) || ((Regex.IsMatch(fmt, "[dy]") || (fmt.Contains('m') && Regex.IsMatch(fmt, "[hs]"))) && !fmt.Contains("general"));
        if (looksDate && v is >= 0 and < 2_958_466)
        {
            // On the 1900 system, v = 1.5 lands on 1899-12-31 at 12:00.
            DateTime epoch = date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30);
            DateTime dt = epoch.AddSeconds(Math.Round(v * 86400));
            bool withTime = TimeOnlyIds.Contains(id) || id == 22 || fmt.Contains('h') || fmt.Contains('s');
            bool dateSide = !TimeOnlyIds.Contains(id) && (fmt.Contains('d') || fmt.Contains('y') || DateIds.Contains(id));
            if (dateSide && withTime) return dt.ToString("g", CultureInfo.CurrentCulture);
            if (withTime) return dt.ToString("t", CultureInfo.CurrentCulture);
            return dt.ToString("d", CultureInfo.CurrentCulture);
        }
        if (id is 9 or 10 || fmt.Contains('%'))
        {
            Match m = Regex.Match(fmt, @"0\.(0+)%");
            // The code "0.00%" gives two decimals, so 0.125 shows as "12.50%". With no decimals in
            // the code, id 10 uses two and any other id uses none.
            int d = m.Success ? m.Groups[1].Length : (id == 10 ? 2 : 0);
            return (v * 100).ToString("F" + d, CultureInfo.InvariantCulture) + "%";
        }
        Match dm = Regex.Match(fmt, @"0\.(0+)");
        // The code "#,##0.00" gives N2 with grouping, while "0.000" gives F3.
        if (dm.Success) return v.ToString((fmt.Contains(',') ? "N" : "F") + dm.Groups[1].Length, CultureInfo.InvariantCulture);
        if (fmt.Contains("#,##0") || id == 3) return v.ToString("N0", CultureInfo.InvariantCulture);
        if (id == 4) return v.ToString("N2", CultureInfo.InvariantCulture);
        if (id == 2) return v.ToString("F2", CultureInfo.InvariantCulture);
        return General(v);
    }

    /// <summary>Excel's "General" rendering of a double.</summary>
    public static string General(double v)
    {
        // Whole values below 1e15 print with no decimal point. For example, 2.0 prints as "2".
        if (v == Math.Round(v) && Math.Abs(v) < 1e15) return ((long)v).ToString(CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 1e15 || (Math.Abs(v) < 1e-9 && v != 0)) return v.ToString("0.######E+0", CultureInfo.InvariantCulture);
        // Rounding to 10 places trims binary noise, so 0.1 + 0.2 prints as "0.3".
        return Math.Round(v, 10).ToString("0.##########", CultureInfo.InvariantCulture);
    }

    /// <summary>A display date (or date-time) from an ODF date-value.</summary>
    public static string OdfDate(string s)
    {
        if (s.Contains('T') && DateTime.TryParse(s[..Math.Min(19, s.Length)], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
            return dt.ToString("g", CultureInfo.CurrentCulture);
        if (DateTime.TryParse(s[..Math.Min(10, s.Length)], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtd)) return dtd.ToString("d", CultureInfo.CurrentCulture);
        return s;
    }
}
