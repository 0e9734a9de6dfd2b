/*
 * Turns raw numbers, amounts, dates, durations and file names into display strings; sizes,
 * abbreviations and money use fixed cultures, while plain numbers and dates follow the current
 * culture.
 */
using System;
using System.Globalization;

namespace SeldaRia.Core.Util;

public static class Format
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    public static string Size(long n, int decimals = 1)
    {
        if (n <= 0) { return "0 B"; }
        double value = n;
        int index = 0;
        // Rounding can reach 1024 after the loop: 1,048,524 bytes gives 1023.95 KB, which rounds
        // to 1024 at 0 decimals, so the next line moves it up to "1.0 MB".
        while (value >= 1024 && index < Units.Length - 1) { value /= 1024; index++; }
        // Bytes never show decimals, and values of 100 or more drop them.
        int d = index == 0 ? 0 : (value >= 100 ? 0 : decimals);
        if (Math.Round(value, d) >= 1024 && index < Units.Length - 1) { value /= 1024; index++; d = value >= 100 ? 0 : decimals; }
        return value.ToString("F" + d, CultureInfo.InvariantCulture) + " " + Units[index];
    }

    public static string Money(long micros, string currency = "USD")
    {
        var culture = CultureInfo.GetCultureInfo(currency == "INR" ? "en-IN" : "en-US");
        // Amounts arrive in millionths, so 1,500,000 is 1.50; codes other than USD and INR print
        // as "1,234.50 EUR".
        var amount = (decimal)micros / 1_000_000m;
        return currency switch
        {
            "USD" => amount.ToString("C2", CultureInfo.GetCultureInfo("en-US")),
            "INR" => amount.ToString("C2", culture),
            _ => amount.ToString("N2", culture) + " " + currency
        };
    }

    /// <summary>
    /// 1,500,000 gives "1.5M" and 2,000,000 gives "2M" because Trim drops a trailing ".0"; values
    /// under 1000 print unchanged.
    /// </summary>
    public static string Count(long n) =>
        n >= 1_000_000_000 ? Trim(n / 1e9) + "B"
        : n >= 1_000_000 ? Trim(n / 1e6) + "M"
        : n >= 1000 ? Trim(n / 1e3) + "K"
        : n.ToString(CultureInfo.CurrentCulture);

    /// Exact number under 10K, abbreviated above — 1,234 / 48.5K.
    public static string CountShort(long n) => n < 10000 ? Number(n) : Count(n);

    /// Thousands-separated number — 1,234.
    public static string Number(long n) => n.ToString("N0", CultureInfo.CurrentCulture);

    private static string Trim(double v)
    {
        var s = v.ToString("F1", CultureInfo.InvariantCulture);
        return s.EndsWith(".0") ? s[..^2] : s;
    }

    /// Time for today, month-day-year otherwise.
    public static string Date(DateTimeOffset d)
    {
        var local = d.ToLocalTime();
        return local.Date == DateTime.Today ? local.ToString("t", CultureInfo.CurrentCulture) : Day(d);
    }

    public static string Day(DateTimeOffset d) => d.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
    public static string FullDate(DateTimeOffset d)
    {
        var local = d.ToLocalTime();
        return local.ToString("MMM d, yyyy", CultureInfo.CurrentCulture) + ", " + local.ToString("t", CultureInfo.CurrentCulture);
    }

    /// <summary>m:ss under an hour, h:mm:ss above; --:-- when unknown.</summary>
    public static string Duration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) { return "--:--"; }
        // Fractions are truncated: 125.9 gives "2:05" and 3725 gives "1:02:05".
        var s = (long)seconds;
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
    }

    /// The masking rule: 3 first, 4 masked, 2 at the end, extension preserved.
    public static string Masked(string name)
    {
        var dot = name.LastIndexOf('.');
        // A suffix counts as an extension only when it is at most seven characters including the
        // dot and the dot is not first, so ".bashrc" is all stem.
        var ext = dot > 0 && name.Length - dot <= 7 ? name[dot..] : "";
        var stem = ext.Length > 0 ? name[..dot] : name;
        // "cat.png" becomes "c**.png"; a longer stem such as "photograph.jpg" becomes
        // "pho****ph.jpg".
        if (stem.Length <= 4) { return stem[..Math.Min(1, stem.Length)] + "**" + ext; }
        return stem[..3] + "****" + stem[^2..] + ext;
    }

    /// Lowercased without the dot, empty when there is none.
    public static string Extension(string name)
    {
        var dot = name.LastIndexOf('.');
        // A trailing dot yields an empty result, so "archive." gives "" and "Notes.TXT" gives
        // "txt".
        return dot < 0 || dot >= name.Length - 1 ? "" : name[(dot + 1)..].ToLowerInvariant();
    }

    public static string Plural(long n, string one, string? many = null) =>
        Number(n) + " " + (n == 1 ? one : many ?? one + "s");
}
