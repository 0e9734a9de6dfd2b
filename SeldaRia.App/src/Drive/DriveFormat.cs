using System.IO;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Drive;

/// <summary>
/// Display text and small visual pieces (status glyphs, share-rule chips) for drive items.
/// </summary>
public static class DriveFormat
{
    /// <summary>Spoken/file kind ("Folder", "Video", "PDF document" …).</summary>
    public static string TypeName(IFileItem node)
    {
        if (node.IsFolder) return "Folder";
        // Only extensions of 1 to 6 characters prefix the kind, so "clip.mp4" reads "MP4 video"; a
        // name with no extension, or a longer one, falls back to the category word alone.
        var ext = Format.Extension(node.Name).ToUpperInvariant();
        var kind = FileCategories.Of(node) switch
        {
            FileCategory.Video => "Video",
            FileCategory.Image => "Image",
            FileCategory.Audio => "Audio",
            FileCategory.Document => "Document",
            FileCategory.Archive => "Archive",
            _ => "File",
        };
        // A document extension ("PDF") is a clearer hint than the category word.
        return ext.Length is > 0 and <= 6 ? $"{ext} {kind.ToLowerInvariant()}" : kind;
    }

    /// <summary>Size column text: a byte size for files, an item count for folders.</summary>
    public static string SizeText(Node node) =>
        node.IsFolder
            ? node.ItemCount is not { } count ? "—"
                : count == 0 ? "Empty"
                : Format.Plural(count, "item") + (node.TotalSize is > 0 and var t
                    ? " · " + Format.Size(t)
                    : "")
            : Format.Size(node.Size);

    /// <summary>Human status for a video's streaming conversion, or null when not a conversion.</summary>
    public static string? MediaStatus(Node node)
    {
        var media = node.Media;
        if (media is null) return null;

        // Sorted ascending; the empty case is handled explicitly below rather than through Max()/Min(),
        // which would throw on an empty list.
        var heights = media.Heights.OrderBy(h => h).ToList();

        // Failure is checked before the not-ready branch, so a failed conversion is never reported
        // as still converting.
        if (media.Status == "failed") return "Couldn't convert for streaming";
        if (media.Status != "ready")
        {
            return heights.Count > 0
                ? $"Converting for streaming… ({string.Join(", ", heights.Select(h => h + "p"))} ready)"
                : "Converting for streaming…";
        }
        // Ready with no renditions means only the original is available.
        if (heights.Count == 0) return "Original only";
        // If the tallest rendition is under 720p, each height is listed. Otherwise only the range
        // is shown, so heights 360, 720 and 1080 give "HD ready (360p–1080p)".
        return heights[^1] < 720
            ? "Ready (" + string.Join(", ", heights.Select(h => h + "p")) + ")"
            : "HD ready (" + heights[0] + "p–" + heights[^1] + "p)";
    }

    /// <summary>True while a video's poster-frame cover hasn't been generated yet.</summary>
    public static bool CoverPending(Node node) => node.CoverStatus is "pending" or "processing";

    /// <summary>
    /// An expiry exactly equal to now already counts as expired. A share with no expiry never
    /// expires.
    /// </summary>
    public static bool IsExpired(ShareSettings s) =>
        s.ExpiresAt is { } t && t <= DateTimeOffset.UtcNow;

    /// <summary>
    /// The limit counts as reached at equality, so 5 downloads used of a maximum of 5 is reached. A
    /// share with no maximum never reaches a limit.
    /// </summary>
    public static bool IsLimitReached(ShareSettings s) =>
        s.MaxDownloads is { } max && s.DownloadsUsed >= max;

    /// <summary>A small coloured status glyph drawn after the file name.</summary>
    public static FontIcon Glyph(string glyph, Brush color, string tooltip, double size = 11)
    {
        var icon = Ui.Icon(glyph, size, color);
        icon.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(icon, tooltip);
        // The glyph has no text of its own, so the tooltip is reused as its accessible name for
        // screen readers.
        AutomationProperties.SetName(icon, tooltip);
        return icon;
    }

    /// <summary>A rounded pill with a small leading glyph — used for share rules in the item pane.</summary>
    public static Border Chip(string text, string glyph, Brush? color = null) => new()
    {
        Background = Theme.Surface2,
        BorderBrush = Theme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(7, 2, 8, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Child = Ui.HStack(4,
            Ui.With(Ui.Icon(glyph, 9, color ?? Theme.Muted), t => t.VerticalAlignment = VerticalAlignment.Center),
            Ui.With(Ui.Text(text, 11, Ui.Medium, color ?? Theme.Text), t => t.VerticalAlignment = VerticalAlignment.Center)),
    };

    /// <summary>Chips describing a share's rules, shared by the item pane and the sharing page.</summary>
    public static IEnumerable<UIElement> ShareChips(ShareSettings? share)
    {
        if (share is null) yield break;
        if (share.HasPassword) yield return Chip("Password", "\ue72e");
        // The expiry date is shown in local time. Once the date has passed, the chip reads
        // "Expired" in the danger colour instead.
        if (share.ExpiresAt is { } t)
            yield return IsExpired(share)
                ? Chip("Expired", "\ue823", Theme.Danger)
                : Chip("Expires " + t.ToLocalTime().ToString("MMM d"), "\ue823");
        // The download-count chip switches to the danger colour once the limit is reached.
        if (share.MaxDownloads is { } max)
            yield return Chip(
                $"{Format.Number(share.DownloadsUsed)} of {Format.Number(max)} downloads",
                "\ue896",
                IsLimitReached(share) ? Theme.Danger : null);
    }
}
