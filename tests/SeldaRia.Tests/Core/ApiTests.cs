/*
 * Tests ApiClient behaviour that needs no server: file categories, parsing and building base URLs,
 * deriving the web origin and share links, and snake_case JSON. NewClient gives each client its
 * own temporary settings file and an in-memory secret store, so a base URL saved in one test never
 * reaches another.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Tests.Core;

public class ApiTests
{
    private static ApiClient NewClient(string? apiBase = null)
    {
        // A new GUID folder per call keeps each client's settings.json separate.
        var dir = Path.Combine(Path.GetTempPath(), "seldaria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var settings = new Settings(Path.Combine(dir, "settings.json"));
        // With no apiBase stored, the client uses its default base.
        if (apiBase != null) settings.Set("apiBase", apiBase);
        return new ApiClient(settings, new MemorySecretStore(), 42, "1.0");
    }

    [Fact]
    public void FileCategoriesSortByMimeThenExtension()
    {
        // The video MIME type decides the category even though the extension ".bin" says nothing.
        Assert.Equal(FileCategory.Video, FileCategories.Of("clip.bin", "video/mp4"));
        // The test expects the ".zip" extension to give Archive despite the spreadsheet MIME type.
        Assert.Equal(FileCategory.Archive, FileCategories.Of("pack.zip", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
        Assert.Equal(FileCategory.Document, FileCategories.Of("notes.md"));
        // isFolder overrides both the name and the MIME type.
        Assert.Equal(FileCategory.Folder, FileCategories.Of("photos.jpg", "image/jpeg", isFolder: true));
    }

    [Fact]
    public void BaseUrlIsParsedSavedAndABadOneRefused()
    {
        using var api = NewClient("http://127.0.0.1:5080/api/");
        // The trailing slash on the stored base makes no difference.
        Assert.Equal("http://127.0.0.1:5080/api", api.BaseUrl.ToString().TrimEnd('/'));
        // The path is resolved under /api/. The space is escaped as %20 and the null-valued "q" is
        // dropped from the query.
        Assert.Equal("http://127.0.0.1:5080/api/files?parent=a%20b", api.Url("files", new Dictionary<string, string?> { ["parent"] = "a b", ["q"] = null }).AbsoluteUri);
        // The refusal carries Status 0, not an HTTP code, and the failed SetBase leaves the
        // previous base in place.
        Assert.Equal(0, Assert.Throws<ApiException>(() => api.SetBase("ftp://host.test/api")).Status);
        Assert.Equal("127.0.0.1", api.BaseUrl.Host);
        using var fallback = NewClient("not a url");
        // A saved base that does not parse falls back to DefaultBase instead of failing
        // construction.
        Assert.Equal(new Uri(ApiClient.DefaultBase), fallback.BaseUrl);
    }

    [Fact]
    public void WebOriginAndShareUrlFollowTheBase()
    {
        using var api = NewClient("http://127.0.0.1:5080/api");
        // Share links use the base's origin without the /api path, followed by /s/<token>.
        Assert.Equal("http://127.0.0.1:5080/s/abcd1234", api.ShareUrl("abcd1234"));
        Assert.Equal("http://127.0.0.1:5080/blob/x", api.Resolve("/blob/x"));
        api.SetBase("http://localhost:8080/api");
        // For this localhost base, the web origin is expected on port 3000 rather than the API's
        // 8080.
        Assert.Equal("http://localhost:3000/", api.WebOrigin.ToString());
        Assert.Equal("http://localhost:3000/s/abcd1234", api.ShareUrl("abcd1234"));
    }

    [Fact]
    public void ApiJsonSpeaksSnakeCaseBothWays()
    {
        var json = ApiJson.Encode(new UploadSession { PartSize = 1024, PartCount = 3 });
        Assert.Contains("\"part_size\":1024", json);
        Assert.Contains("\"part_count\":3", json);
        // size arrives as the string "12" and must still decode as a number.
        var node = ApiJson.Decode<Node>("{\"id\":\"n1\",\"parent_id\":\"p1\",\"name\":\"a.txt\",\"size\":\"12\",\"share_token\":\"tok\"}")!;
        Assert.Equal("p1", node.ParentId);
        Assert.Equal(12, node.Size);
        Assert.Equal("tok", node.ShareToken);
        // camelCase keys are not matched, so parentId stays null.
        Assert.Null(ApiJson.Decode<Node>("{\"parentId\":\"p1\"}")!.ParentId);
    }
}
