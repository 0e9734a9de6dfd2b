/*
 * Checks app logic that runs without a window: update-manifest signatures and installer choice,
 * debug flags, server address checks, route keys, drive sorting and display text, and activation
 * links. Each test builds its input in memory and asserts on what a static helper returns. The
 * last test goes through Activation and reads the result back from AppModel.Shared, so it relies
 * on that shared instance's state.
 */
using System.Text;
using NSec.Cryptography;
using SeldaRia.App;
using SeldaRia.App.Account;
using SeldaRia.App.Drive;
using SeldaRia.App.Update;
using SeldaRia.Core.Api;

namespace SeldaRia.Tests.App;

/// <summary>The App's logic that runs without a window.</summary>
public class AppLogicTests
{
    [Fact]
    public void SignedManifestIsAcceptedAndATamperedOneRefused()
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        // A new Ed25519 key is made on each run. Verify therefore succeeds only with the public
        // key passed in, not with any key built into the program.
        using var key = Key.Create(algorithm);
        // Verify takes the raw 32-byte public key as Base64, so the key is exported in
        // RawPublicKey form rather than a format with a header.
        var publicKey = Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        var manifest = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\",\"build\":120,\"min_build\":100}");
        var signature = Convert.ToBase64String(algorithm.Sign(key, manifest));

        Assert.True(UpdateSignature.Verify(manifest, signature, publicKey));
        var tampered = (byte[])manifest.Clone();
        // The second-to-last byte is the final '0' of min_build 100, and flipping its low bit
        // makes it '1'. The JSON still parses as min_build 101, so only the signature check can
        // reject it.
        tampered[^2] ^= 1;
        Assert.False(UpdateSignature.Verify(tampered, signature, publicKey));
        // With no key argument, Verify must refuse a signature made by this freshly generated key.
        Assert.False(UpdateSignature.Verify(manifest, signature));
        Assert.Equal(100, UpdateSignature.Parse(manifest).MinBuild);
        // A manifest with build 0 and no min_build must make Parse throw rather than return a
        // partial result.
        Assert.Throws<InvalidDataException>(() => UpdateSignature.Parse(Encoding.UTF8.GetBytes("{\"version\":\"1\",\"build\":0}")));
    }

    [Fact]
    public void InstallerForPicksTheMachinesArchitecture()
    {
        var manifest = new UpdateManifest
        {
            Version = "1.2.0", Build = 120, Url = "https://host.test/base.exe", Sha256 = "aa",
            Installers = new() { ["arm64"] = new UpdateInstaller { Url = "https://host.test/arm.exe", Sha256 = "bb" } },
        };
        // An architecture listed in Installers wins, while an unlisted one (x64) falls back to the
        // top-level Url.
        Assert.Equal("https://host.test/arm.exe", manifest.InstallerFor("arm64")!.Url);
        Assert.Equal("https://host.test/base.exe", manifest.InstallerFor("x64")!.Url);
        // With neither the map nor a top-level Url, there is nothing to return.
        Assert.Null((manifest with { Installers = null, Url = null }).InstallerFor("x64"));
        // With no Installers map, the test expects null for arm64 even though a top-level Url is
        // still set.
        Assert.Null((manifest with { Installers = null }).InstallerFor("arm64"));
    }

    [Fact]
    public void DebugFlagsAreParsedAndOnlyTheServerIsReadable()
    {
        // Flags start with a dash and take the next token as their value. "--skip" and the bare
        // "-flag" are included to check that they turn on nothing.
        DebugFlags.Load(["-apiBase", "http://127.0.0.1:5080/api", "-debugRoute", "trash", "--skip", "-flag"]);
        // Lookup ignores case, since "APIBASE" finds "-apiBase".
        Assert.Equal("http://127.0.0.1:5080/api", DebugFlags.Get("APIBASE"));
        // debugRoute is parsed but Get hides it, because only the server address is readable.
        Assert.Null(DebugFlags.Get("debugRoute"));
        Assert.False(DebugFlags.On("flag"));
    }

    [Fact]
    public void ServerAddressesAreValidated()
    {
        Assert.Null(ServerSettings.Validate(" http://127.0.0.1:5080/api/ "));
        Assert.NotNull(ServerSettings.Validate("localhost:8080/api"));
        Assert.NotNull(ServerSettings.Validate("ftp://host.test/api"));
        Assert.NotNull(ServerSettings.Validate(""));
    }

    [Fact]
    public void RoutesParseFromTheirKeys()
    {
        // Keys have the form "kind:argument". An empty folder argument maps to Route.Root, and the
        // kind matches without regard to case ("TRASH").
        Assert.Equal(new Route.Folder("abc"), Route.Parse("folder:abc"));
        Assert.Equal(Route.Root, Route.Parse("folder:"));
        Assert.Equal(new Route.Search("cats"), Route.Parse("search:cats"));
        Assert.Equal(new Route.Trash(), Route.Parse("TRASH"));
        Assert.Null(Route.Parse("nowhere"));
        Assert.Null(Route.Parse(null));
        // Recent counts as a browser view and Settings does not.
        Assert.True(new Route.Recent().IsBrowser);
        Assert.False(new Route.Settings().IsBrowser);
    }

    [Fact]
    public void DriveListingsSortFoldersFirstInNaturalOrder()
    {
        // A fixed base time keeps the UpdatedAt offsets (+1, +2, +3 days) deterministic.
        var day = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var nodes = new[]
        {
            new Node { Id = "1", Name = "ep10.mp4", Size = 30, UpdatedAt = day.AddDays(1) },
            new Node { Id = "2", Name = "Ep2.mp4", Size = 10, UpdatedAt = day.AddDays(3) },
            new Node { Id = "3", Name = "b", Kind = "folder", UpdatedAt = day },
            new Node { Id = "4", Name = "a.txt", Size = 20, UpdatedAt = day.AddDays(2) },
        };
        // The folder "b" comes first in every order. Files then sort by name ascending, ignoring
        // case, with numbers compared as numbers, so Ep2 comes before ep10.
        Assert.Equal(["b", "a.txt", "Ep2.mp4", "ep10.mp4"], DriveSorter.Order(nodes, DriveSort.Name, true, false).Select(n => n.Name));
        // false means descending: sizes 30, 20, 10 give ep10, a.txt, Ep2.
        Assert.Equal(["b", "ep10.mp4", "a.txt", "Ep2.mp4"], DriveSorter.Order(nodes, DriveSort.Size, false, false).Select(n => n.Name));
        // Ascending by modified time: ep10 (+1 day), a.txt (+2), Ep2 (+3).
        Assert.Equal(["b", "ep10.mp4", "a.txt", "Ep2.mp4"], DriveSorter.Order(nodes, DriveSort.Modified, true, false).Select(n => n.Name));
        Assert.True(NaturalComparer.Instance.Compare("file 9", "file 10") < 0);
    }

    [Fact]
    public void DriveFormatDescribesNodes()
    {
        Assert.Equal("MP4 video", DriveFormat.TypeName(new Node { Name = "clip.mp4", Mime = "video/mp4" }));
        Assert.Equal("Folder", DriveFormat.TypeName(new Node { Name = "x", Kind = "folder" }));
        // Folders show their item count and TotalSize: 2048 bytes reads as 2.0 KB, and zero items
        // reads "Empty".
        Assert.Equal("3 items · 2.0 KB", DriveFormat.SizeText(new Node { Kind = "folder", ItemCount = 3, TotalSize = 2048 }));
        Assert.Equal("Empty", DriveFormat.SizeText(new Node { Kind = "folder", ItemCount = 0 }));
        // Heights arrive unsorted, and the text shows the lowest to the highest (360 to 1080).
        Assert.Equal("HD ready (360p–1080p)", DriveFormat.MediaStatus(new Node { Media = new MediaInfo { Status = "ready", Heights = [1080, 360, 720] } }));
        // The limit counts as reached when DownloadsUsed equals MaxDownloads.
        Assert.True(DriveFormat.IsLimitReached(new ShareSettings { MaxDownloads = 5, DownloadsUsed = 5 }));
    }

    [Fact]
    public void ATelegramLinkGivenToActivationIsKeptForTheClaim()
    {
        // OpenLink takes the code from the link and stores it on the shared AppModel for a later
        // claim.
        Activation.OpenLink("seldaria://connect-telegram?code=C0DE");
        Assert.Equal("C0DE", AppModel.Shared.PendingTelegramCode);
    }
}
