/*
 * Tests helpers that persist or format data: Settings stored in a JSON file, the device id, file
 * naming under AppPaths, Format's text output and ShareRoute's link parsing. TempDir gives each
 * test a new folder, so files written by one test never affect another.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Tests.Core;

public class UtilTests
{
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "seldaria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void SettingsAreReadBackByANewInstanceOnTheSameFile()
    {
        var path = Path.Combine(TempDir(), "settings.json");
        // A string, a double and a whole object are written. Reading them through a second
        // instance proves that Set reaches the file and not just memory.
        var first = new Settings(path);
        first.Set("apiBase", "http://127.0.0.1:5080/api");
        first.Set("volume", 0.5);
        first.Set("lastUser", new User { Id = "u1", Name = "Ana Bell", Email = "ana@example.com" });

        var again = new Settings(path);
        Assert.Equal("http://127.0.0.1:5080/api", again.GetString("apiBase"));
        Assert.Equal(0.5, again.GetDouble("volume"));
        Assert.Equal("Ana Bell", again.Get<User>("lastUser")!.Name);
        // Remove is persisted too, since a third instance on the same file no longer sees the key.
        again.Remove("apiBase");
        Assert.Null(new Settings(path).GetString("apiBase"));
    }

    [Fact]
    public void DeviceIdIsStoredOnceAndKeptAcrossLoads()
    {
        var path = Path.Combine(TempDir(), "settings.json");
        // Get creates a GUID and stores it under "device-id" in the given settings.
        var id = DeviceId.Get(new Settings(path));
        Assert.True(Guid.TryParse(id, out _));
        // A fresh instance must read the same id. If the key had not been saved, the fallback
        // would create a new id and the assertion would fail.
        Assert.Equal(id, new Settings(path).GetString("device-id") ?? DeviceId.Get(new Settings(path)));
    }

    [Fact]
    public void UniquePathNumbersTakenNamesAndSafeNameCleansThem()
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "a.pdf"), "");
        File.WriteAllText(Path.Combine(dir, "a (1).pdf"), "");
        // a.pdf and "a (1).pdf" are taken, so numbering continues to "(2)".
        Assert.Equal(Path.Combine(dir, "a (2).pdf"), AppPaths.UniquePath(dir, "a.pdf"));
        // Path separators and ':' become '-'.
        Assert.Equal("a-b-c.txt", AppPaths.SafeName("a/b:c.txt"));
        // A name of only spaces and dots has nothing usable left and becomes "download".
        Assert.Equal("download", AppPaths.SafeName(" ... "));
    }

    [Fact]
    public void FormatWritesSizesMoneyDatesAndDurations()
    {
        Assert.Equal("0 B", Format.Size(0));
        // 1536 / 1024 = 1.5 KB.
        Assert.Equal("1.5 KB", Format.Size(1536));
        // 1,048,575 bytes is one byte short of 1 MiB. The result is 1023.999 KB, and the test
        // expects it shown as 1.0 MB.
        Assert.Equal("1.0 MB", Format.Size(1_048_575));
        // Amounts are in millionths: 1,500,000 becomes $1.50.
        Assert.Equal("$1.50", Format.Money(1_500_000));
        Assert.EndsWith(" EUR", Format.Money(1_234_500_000, "EUR"));
        Assert.Equal("1.5K", Format.Count(1500));
        // The offset is the local one for that day, so the local calendar date stays the same on
        // any machine's time zone.
        Assert.Equal("Mar 5, 2024", Format.Day(new DateTimeOffset(2024, 3, 5, 12, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2024, 3, 5)))));
        // Fractional seconds are dropped, not rounded: 125.9 gives 2:05.
        Assert.Equal("2:05", Format.Duration(125.9));
        // 3725 s = 1 h 2 min 5 s, so an hour field appears.
        Assert.Equal("1:02:05", Format.Duration(3725));
        Assert.Equal("--:--", Format.Duration(double.NaN));
        // "report" keeps "rep" and "rt" around exactly four asterisks, although only one letter is
        // hidden, and the extension is kept.
        Assert.Equal("rep****rt.pdf", Format.Masked("report.pdf"));
    }

    [Fact]
    public void ShareRouteReadsEveryLinkShapeAndRefusesMalformedOnes()
    {
        // In the app scheme, the share token and item come from the query, and the "save" host
        // selects ShareAction.Save.
        Assert.Equal(new ShareRoute("abcd1234", "f1", ShareAction.Open), ShareRoute.Parse("seldaria://s?share=abcd1234&item=f1"));
        Assert.Equal(ShareAction.Save, ShareRoute.Parse("seldaria://save?share=abcd1234")!.Action);
        // Web links may carry a path prefix before /s/<token>, and the item comes from the query.
        Assert.Equal(new ShareRoute("abcd1234", "x9"), ShareRoute.Parse("https://host.test/en/s/abcd1234?item=x9"));
        // A bare token is trimmed and accepted.
        Assert.Equal(new ShareRoute("Tok_en-12"), ShareRoute.Parse("  Tok_en-12 "));
        // A link with an empty token, a string too short to be a token, and a non-http scheme all
        // give null.
        Assert.Null(ShareRoute.Parse("https://host.test/s/"));
        Assert.Null(ShareRoute.Parse("short"));
        Assert.Null(ShareRoute.Parse("ftp://host.test/s/abcd1234"));
        // The code is read from a connect-telegram path under either scheme, and any other path
        // gives null.
        Assert.Equal("C0DE", ShareRoute.TelegramCode("https://host.test/connect-telegram?code=C0DE"));
        Assert.Equal("C0DE", ShareRoute.TelegramCode("seldaria://connect-telegram?code=C0DE"));
        Assert.Null(ShareRoute.TelegramCode("https://host.test/other?code=C0DE"));
    }
}
