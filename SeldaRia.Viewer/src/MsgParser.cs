using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SeldaRia.Viewer;

/// <summary>
/// An Outlook .msg message: the same properties the .eml path yields, read off the CFB's
/// well-known streams instead of parsed from MIME text.
/// </summary>
public static class MsgParser
{
    public static MailMessage Parse(Cfb cfb)
    {
        MailMessage m = new() { Format = "Outlook Message" };

        // The prefix selects the storage the property streams are read from: empty for the
        // message itself, an attachment's storage for its own properties.
        string At(string prefix, int id) => Text(cfb, prefix, id);

        // A missing property yields null, so every text field falls back to an empty string rather
        // than null.
        m.Subject = At("", 0x0037) ?? "";

        // MAPI splits the sender in two: the display name always, the address when the sender has
        // one. Older writers hold the address in the sender's email attribute.
        string name = At("", 0x0C1A) ?? "";
        // Only a value with an @ counts as an address; an Exchange-style address without one
        // leaves From as the display name alone.
        string addr = At("", 0x5D01) ?? At("", 0x0C1F) ?? At("", 0x0065) ?? "";
        m.From = addr.Length > 0 && addr.Contains('@')
            ? (name.Length > 0 ? $"{name} <{addr}>" : addr)
            : name;

        m.To = At("", 0x0E04) ?? "";
        m.Cc = At("", 0x0E03) ?? "";
        m.Bcc = At("", 0x0E02) ?? "";

        // The body arrives as plain text and, where present, as HTML.
        m.TextBody = At("", 0x1000);

        byte[]? html = Bytes(cfb, "", 0x1013);
        if (html is not null)
            m.HtmlBody = DecodeHtml(html);
        else if (At("", 0x1013) is { } htmlText)
            m.HtmlBody = htmlText;

        // A received message also keeps its original transport headers as text; they carry the
        // Date and become the message's header list.
        string? envelope = At("", 0x007D);
        if (envelope is not null)
        {
            // The blank line appended ends the header block, so the MIME parser reads the whole
            // text as headers over an empty body.
            MailMessage inner = MimeParser.Parse(System.Text.Encoding.UTF8.GetBytes(envelope + "\r\n\r\n"));
            m.Headers.AddRange(inner.Headers);
            if (m.From.Length == 0) m.From = inner.From;
            m.Date = inner.Date;
        }

        // PR_CLIENT_SUBMIT_TIME is stored in the CFB's properties stream as a UTC FILETIME; read
        // the entries after the 32-byte header only when no transport header had the date.
        if (m.Date.Length == 0)
        {
            // Each entry is 16 bytes: a 4-byte tag, 4 bytes of flags, then the 8-byte value at
            // offset 8.
            byte[]? props = cfb.Read("__properties_version1.0");
            if (props is not null)
                for (int at = 32; at + 16 <= props.Length; at += 16)
                {
                    uint tag = BinaryPrimitives.ReadUInt32LittleEndian(props.AsSpan(at));
                    // Tags 0x00390040 and 0x0E060040 are property IDs 0x0039 and 0x0E06 with type
                    // 0x0040, a FILETIME; the first one found wins.
                    if (tag != 0x00390040 && tag != 0x0E060040) continue;
                    long ticks = BinaryPrimitives.ReadInt64LittleEndian(props.AsSpan(at + 8));
                    // An out-of-range FILETIME throws here; the date then stays empty rather than
                    // failing the whole message.
                    try { m.Date = DateTime.FromFileTimeUtc(ticks).ToLocalTime().ToString("f", CultureInfo.CurrentCulture); } catch { }
                    break;
                }
        }

        // Attachments sit in __attach_version1.0_#XXXXXXXX storages.
        foreach (Cfb.Entry e in cfb.Root.Children.Where(e =>
            e.Type == 1 && e.Name.StartsWith("__attach_version1.0_",
                StringComparison.OrdinalIgnoreCase)))
        {
            string p = e.Name + "/";
            byte[]? data = Bytes(cfb, p, 0x3701);
            string file = At(p, 0x3707) ?? At(p, 0x3704) ?? At(p, 0x3001) ?? "attachment";
            // The name is looked up first, but an attachment with no binary data stream is skipped
            // entirely.
            if (data is null) continue;
            string mime = At(p, 0x370E) ?? "application/octet-stream";
            string? cid = At(p, 0x3712);
            m.Attachments.Add(new MailAttachment(file, mime, data, cid, cid is not null && mime.StartsWith("image/")));
        }

        // Without transport headers, list the basic fields as headers instead.
        if (m.Headers.Count == 0)
        {
            m.Headers.Add(("Subject", m.Subject));
            m.Headers.Add(("From", m.From));
            if (m.To.Length > 0) m.Headers.Add(("To", m.To));
            if (m.Cc.Length > 0) m.Headers.Add(("Cc", m.Cc));
        }
        return m;
    }

    static string DecodeHtml(byte[] b)
    {
        // Only the first 2048 bytes are searched for a charset declaration; without one the body
        // decodes as UTF-8.
        var charset = System.Text.RegularExpressions.Regex.Match(
            Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 2048)),
            @"charset=[""']?([\w-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return MimeParser.Charset(charset.Success ? charset.Groups[1].Value : "utf-8").GetString(b);
    }

    // MAPI property IDs with their 001F (Unicode) and 001E (byte string, code page) type codes.
    static string? Text(Cfb cfb, string prefix, int id)
    {
        string hex = id.ToString("X4");
        byte[]? u = cfb.Read(prefix + "__substg1.0_" + hex + "001F");
        // The Unicode stream is preferred; the byte-string form is read as Latin-1 whatever code
        // page wrote it.
        if (u is not null) return Encoding.Unicode.GetString(u).TrimEnd('\0');
        byte[]? a = cfb.Read(prefix + "__substg1.0_" + hex + "001E");
        return a is null ? null : Encoding.Latin1.GetString(a).TrimEnd('\0');
    }

    static byte[]? Bytes(Cfb cfb, string prefix, int id) =>
        cfb.Read($"{prefix}__substg1.0_{id:X4}0102");
}
