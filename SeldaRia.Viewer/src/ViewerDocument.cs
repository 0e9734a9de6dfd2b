using SeldaRia.Core.Media;

namespace SeldaRia.Viewer;

/// <summary>One opened file, plus the byte source it is read through and the bytes the viewer classified it from.</summary>
public sealed class ViewerDocument
{
    public ViewerDocument(ViewerItem item, ViewerSession session, ViewerKind? kind = null)
    {
        Item = item;
        Source = new ViewerSource(item, session);
        NameKind = ViewerKinds.For(item.Name, item.Mime);
        // Until ProbeAsync runs, the detected kind is just the name's kind.
        DetectedKind = NameKind;
        Kind = kind ?? NameKind;
        Size = item.Size;
    }

    public ViewerItem Item { get; }
    public ViewerSource Source { get; }

    /// <summary>What the name and the server's MIME say the file is.</summary>
    public ViewerKind NameKind { get; }

    /// <summary>What was actually found — <c>NameKind</c> sharpened by the bytes.</summary>
    public ViewerKind DetectedKind { get; private set; }

    /// <summary>The kind the viewer is currently rendering; mode switches and "open as" move it.</summary>
    public ViewerKind Kind { get; set; }

    public FileSignature? Signature { get; private set; }
    public byte[] Head { get; private set; } = [];
    public long Size { get; private set; }
    public bool Probed { get; private set; }

    /// <summary>Reads the size and the first bytes once per document and classifies the file from them.</summary>
    public async Task ProbeAsync(bool keepKind, CancellationToken ct)
    {
        if (Probed)
            return;
        Size = await Source.SizeAsync(ct);
        // An empty file is never read; its Head stays empty and Detect sees zero bytes. Only the
        // first 4096 bytes are classified, so signatures further in are not seen.
        Head = Size == 0 ? [] : await Source.ReadAsync(0, 4096, ct);
        Signature = FileSignature.Detect(Head);
        DetectedKind = ViewerKinds.Refine(NameKind, Signature, Item.Name);
        // keepKind holds a kind chosen by the caller, such as "open as", while DetectedKind is
        // still updated.
        if (!keepKind)
            Kind = DetectedKind;
        // Set only after every step succeeds, so a cancelled or failed probe runs again in full on
        // the next call.
        Probed = true;
    }

    /// <summary>For the parsers that want a path: the whole file, fetched once into the viewer's cache.</summary>
    public Task<string> LocalFileAsync(CancellationToken ct = default) => Source.DownloadAsync(ct);

    /// <summary>The whole file as bytes, for the small text viewers.</summary>
    public async Task<byte[]> ReadAllAsync(CancellationToken ct = default) => await File.ReadAllBytesAsync(await LocalFileAsync(ct), ct);
}

/// <summary>The current file and the ones around it — what previous and next walk through.</summary>
public sealed class ViewerNavigator
{
    public ViewerNavigator(IReadOnlyList<ViewerItem> items, int index)
    {
        Items = items;
        Index = index;
    }

    public IReadOnlyList<ViewerItem> Items { get; }
    public int Index { get; set; }
    public ViewerItem Current => Items[Index];
    public bool HasPrevious => Index > 0;
    public bool HasNext => Index < Items.Count - 1;

    /// <summary>The next image in this folder, wrapping — what the slideshow steps to. -1 when there is none.</summary>
    public int NextImageIndex()
    {
        // Each index is tried at most once, ending on the current item, so a folder whose only
        // image is the current one returns Index itself. An empty list returns -1 without touching
        // the modulo.
        for (var step = 1; step <= Items.Count; step++)
        {
            // Example: with 5 items and Index 3, the steps visit 4, 0, 1, 2, 3.
            var candidate = (Index + step) % Items.Count;
            // Classified by name and MIME alone, with no bytes read, so a misnamed image is
            // skipped.
            var k = ViewerKinds.For(Items[candidate].Name, Items[candidate].Mime);
            if (k is ViewerKind.Image or ViewerKind.Svg)
                return candidate;
        }
        return -1;
    }
}

/// <summary>Something the viewer could not do that the person should be told about — carried out of a parser so the pane shows the reason instead of a stack trace.</summary>
public sealed class ViewerException : Exception
{
    public ViewerException(string message, Exception? inner = null) : base(message, inner) { }
}
