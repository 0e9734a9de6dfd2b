/*
 * Runs ApiClient and Transfers end to end against a stub server that the "server" collection
 * starts once and shares. Each test registers its own accounts with unique emails, so tests do not
 * see each other's files. Admin rights belong to the fixture's first account only. The tests cover
 * sign-in, file operations, part-based upload and download, ranged reads, password-protected
 * shares, handling of a lost session, and server error codes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;

namespace SeldaRia.Tests.Server;

/// <summary>
/// Joining the "server" collection makes xUnit inject the one shared StubServer and run these tests
/// one after another, not in parallel.
/// </summary>
[Collection("server")]
public class ApiClientTests(StubServer server)
{
    /// <summary>
    /// A repeatable byte pattern lets a test regenerate the expected content and compare it with
    /// what comes back.
    /// </summary>
    private static byte[] Bytes(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 % 251)).ToArray();

    [Fact]
    public async Task RegisterSignInAndMe()
    {
        var api = server.Client();
        // A unique email prevents a clash with other registrations on the shared server.
        var email = $"ana-{Guid.NewGuid():N}@example.com";
        await api.RegisterAsync("Ana Bell", email, "correct horse");
        var login = await api.LoginAsync(email, "correct horse");
        api.SetToken(login!.Token);
        var me = await api.MeAsync();
        Assert.Equal("Ana Bell", me!.Name);
        Assert.False(me.IsAdmin);
        // Only the fixture's Admin account, registered first, has admin rights.
        Assert.True((await server.Admin.MeAsync())!.IsAdmin);
        var bad = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(email, "wrong horse"));
        // A wrong password is refused with 401 and the code "bad_credentials".
        Assert.Equal((401, "bad_credentials"), (bad.Status, bad.Code));
    }

    [Fact]
    public async Task ListCreateRenameMoveTrashAndRestore()
    {
        var api = server.SignedIn("files");
        var docs = await api.CreateFolderAsync("Docs");
        // "Old" is created inside Docs, then renamed and moved to the root (null parent).
        var old = await api.CreateFolderAsync("Old", docs!.Id);
        await api.UpdateAsync(old!.Id, name: "Archive");
        await api.MoveAsync(old.Id, null);
        var top = await api.ListAsync(null);
        // The names are sorted before comparing, so the server's listing order does not matter.
        Assert.Equal(["Archive", "Docs"], top!.Items.Select(n => n.Name).Order());
        Assert.Empty((await api.ListAsync(docs.Id))!.Items);

        var trashed = await api.BulkAsync("trash", [old.Id]);
        // Done counts the items the bulk action applied to.
        Assert.Equal(1, trashed!.Done);
        Assert.Equal(["Docs"], (await api.ListAsync(null))!.Items.Select(n => n.Name));
        Assert.Equal(old.Id, Assert.Single((await api.TrashAsync())!).Id);
        await api.BulkAsync("restore", [old.Id]);
        // After restore, both folders are back at the root.
        Assert.Equal(2, (await api.ListAsync(null))!.Items.Count);
    }

    [Fact]
    public async Task UploadInPartsThroughTransfersAndDownloadBack()
    {
        var api = server.SignedIn("uploader");
        var transfers = server.TransfersFor(api);
        var local = Path.Combine(server.Temp, Guid.NewGuid() + ".bin");
        // 200,000 bytes in 65,536-byte parts (the size the fixture passes to the server) gives 3
        // full parts of 196,608 bytes plus a last part of 3,392 bytes.
        var content = Bytes(200_000); // four parts of 64 KiB
        await File.WriteAllBytesAsync(local, content);

        // A null parent uploads to the root. The call returns the finished node.
        var node = await transfers.UploadAndWaitAsync(UploadSource.FromFile(local), null);
        Assert.Equal(content.Length, node.Size);

        var link = await api.FileUrlAsync(node.Id, true);
        var back = Path.Combine(server.Temp, Guid.NewGuid() + ".bin");
        await transfers.DownloadAndWaitAsync(link!.Url, node.Name, node.Size, back);
        Assert.Equal(content, await File.ReadAllBytesAsync(back));
        // UsedBytes equals the file size because this account holds only this upload.
        Assert.Equal(content.Length, (await api.MeAsync())!.UsedBytes);
    }

    [Fact]
    public async Task RangedReadOfASignedUrl()
    {
        var api = server.SignedIn("ranged");
        var local = Path.Combine(server.Temp, Guid.NewGuid() + ".txt");
        await File.WriteAllBytesAsync(local, Bytes(1000));
        var node = await server.TransfersFor(api).UploadAndWaitAsync(UploadSource.FromFile(local), null);
        // The signed URL is fetched with a plain HttpClient that sends no session token.
        var url = (await api.FileUrlAsync(node.Id))!.Url;

        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // A range of 100 to 199 is inclusive and asks for 100 bytes. The slice [100..200] has an
        // exclusive end and matches it.
        req.Headers.Range = new RangeHeaderValue(100, 199);
        using var res = await http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, res.StatusCode);
        // ContentRange reports the full length of the file, not the length of the part returned.
        Assert.Equal(1000, res.Content.Headers.ContentRange!.Length);
        Assert.Equal(Bytes(1000)[100..200], await res.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task PasswordShareIsLockedThenUnlockedAndDownloaded()
    {
        var owner = server.SignedIn("sharer");
        // The admin client makes the owner premium before the share settings are changed.
        await server.Admin.AdminSetPremiumAsync((await owner.MeAsync())!.Id, DateTimeOffset.UtcNow.AddDays(30));
        var local = Path.Combine(server.Temp, Guid.NewGuid() + ".txt");
        await File.WriteAllBytesAsync(local, Bytes(5000));
        var node = await server.TransfersFor(owner).UploadAndWaitAsync(UploadSource.FromFile(local), null);
        var token = (await owner.ShareAsync(node.Id))!.ShareToken!;
        await owner.UpdateShareAsync(node.Id, password: new ShareField<string>(false, "open sesame"));
        // An expiry set under a Buddhist-calendar culture still reaches the server as that date.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        var expires = DateTimeOffset.UtcNow.AddDays(10);
        // Only the Year is compared, so the test does not depend on how the returned time is
        // rounded. finally restores the culture for the tests that follow.
        try { Assert.Equal(expires.Year, (await owner.UpdateShareAsync(node.Id, expiresAt: new ShareField<DateTimeOffset>(false, expires)))!.Share!.ExpiresAt!.Value.Year); }
        finally { CultureInfo.CurrentCulture = culture; }

        // The visitor is a new client with no session token.
        var visitor = server.Client();
        var locked = await Assert.ThrowsAsync<ApiException>(() => visitor.SharedAsync(token));
        Assert.True(locked.IsShareLock);
        // Both the missing and the wrong password surface as IsShareLock.
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => visitor.UnlockShareAsync(token, "nope"))).IsShareLock);
        await visitor.UnlockShareAsync(token, "open sesame");
        // The unlock must be kept by the visitor client, because this later call passes only the
        // token.
        var view = await visitor.SharedAsync(token);
        Assert.Equal(node.Name, Assert.Single(view!.Items).Name);

        var link = await visitor.SharedDownloadAsync(token, node.Id);
        var back = Path.Combine(server.Temp, Guid.NewGuid() + ".txt");
        await server.TransfersFor(visitor).DownloadAndWaitAsync(link!.Url, node.Name, node.Size, back);
        Assert.Equal(Bytes(5000), await File.ReadAllBytesAsync(back));
    }

    [Fact]
    public async Task UnauthorizedIsRaisedForALostSession()
    {
        var api = server.Client();
        // A token the server does not recognise makes the next request fail with 401.
        api.SetToken("not-a-session");
        var raised = false;
        api.Unauthorized += () => raised = true;
        var e = await Assert.ThrowsAsync<ApiException>(() => api.MeAsync());
        Assert.Equal(401, e.Status);
        // The Unauthorized event has fired by the time the ApiException reaches the caller.
        Assert.True(raised);
    }

    [Fact]
    public async Task ErrorCodesArriveAsApiExceptionCode()
    {
        var api = server.SignedIn("plain");
        var node = await api.CreateFolderAsync("Shared");
        await api.ShareAsync(node!.Id);
        var e = await Assert.ThrowsAsync<ApiException>(() => api.ShareStatsAsync(node.Id));
        // Share stats need premium, which a plain account lacks.
        Assert.Equal((403, "premium_required"), (e.Status, e.Code));
        // A missing folder id gives the code "not_found".
        Assert.Equal("not_found", (await Assert.ThrowsAsync<ApiException>(() => api.ListAsync("missing"))).Code);
    }
}
