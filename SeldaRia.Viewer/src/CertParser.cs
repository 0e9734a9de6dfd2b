/*
 * Turns the raw bytes of a certificate-related file into a list of CertObject items, then formats
 * those items for display. Parse scans the first megabyte for a PEM header. If it finds one, it
 * decodes each PEM block and hands it to FromDer. Otherwise, or when no block gives an item, the
 * whole buffer goes to FromDer, and PKCS#12 is tried only as a last resort. FromDer picks a kind
 * from the PEM label, or by trial decoding in the order certificate, CMS SignedData (through
 * Pkcs7), certificate request. The other static helpers hold no shared state and describe names,
 * alternative names, keys, fingerprints and extensions.
 */
namespace SeldaRia.Viewer;

using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
public static class CertParser
{
    // Parses a certificate file's bytes into the items it contains: a single
    // DER certificate, runs of PEM blocks (a whole CA chain in one file
    // counts), DER-encoded keys or requests, certificates from a CMS
    // signed structure, and the certificates of a PKCS#12 file.
    public static List<CertObject> Parse(byte[] data, string? password = null)
    {
        var items = new List<CertObject>();

        // The PEM check reads at most 1 << 20 = 1,048,576 bytes as ASCII, so a large binary file
        // is not decoded in full just to look for the marker.
        var header = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 1 << 20));
        if (header.Contains("-----BEGIN "))
        {
            // The whole buffer, not only the scanned prefix, is decoded as UTF-8 for block
            // extraction.
            foreach (var (label, der) in PemBlocks(Encoding.UTF8.GetString(data)))
            {
                items.AddRange(FromDer(der, label));
            }
            // When markers were present but no block produced an item, control falls through and
            // the same bytes are retried as binary DER.
            if (items.Count > 0)
            {
                return items;
            }
        }

        // A null label makes FromDer use trial decoding, which includes the certificate-request
        // attempt.
        items.AddRange(FromDer(data, null));
        // PKCS#12 is attempted only when DER decoding found nothing and the outer structure starts
        // with version 3.
        if (items.Count == 0 && LooksLikePkcs12(data))
        {
            // A wrong password ends this call with CertPasswordException.
            try
            {
                // EphemeralKeySet is chosen only on Windows; every other platform loads with
                // DefaultKeySet.
                foreach (var pfxCert in X509CertificateLoader.LoadPkcs12Collection(
                    data,
                    password,
                    OperatingSystem.IsWindows() ? X509KeyStorageFlags.EphemeralKeySet : X509KeyStorageFlags.DefaultKeySet))
                {
                    // Label records only whether the certificate came with its private key;
                    // otherwise it is an empty string.
                    items.Add(new CertObject { Kind = "Certificate", Der = pfxCert.RawData, Certificate = pfxCert, Label = pfxCert.HasPrivateKey ? "with private key" : "" });
                }
            }
            catch (CryptographicException)
            {
                // Every CryptographicException from loading is reported as CertPasswordException,
                // not only one caused by a wrong password.
                throw new CertPasswordException();
            }
        }
        return items;
    }

    // A PKCS#12 PFX is a SEQUENCE whose first element is the version 3. An
    // ordinary PKCS#7 structure also starts with a sequence, but puts an OID
    // inside it first.
    private static bool LooksLikePkcs12(byte[] d)
    {
        try
        {
            // Reads the outer SEQUENCE, then its first INTEGER; any decoding error, including a
            // first element that is not an integer, gives false.
            return new AsnReader(d, AsnEncodingRules.BER).ReadSequence().ReadInteger() == 3;
        }
        catch
        {
            return false;
        }
    }

    // All -----BEGIN label----- ... blocks in the text, in order.
    public static IEnumerable<(string Label, byte[] Der)> PemBlocks(string text)
    {
        var pos = 0;
        while (true)
        {
            // The search starts at pos, which moves past each END marker, so blocks are returned
            // in file order and never twice.
            var begin = text.IndexOf("-----BEGIN ", pos, StringComparison.Ordinal);
            if (begin < 0)
            {
                yield break;
            }
            // 11 is the length of "-----BEGIN ". For "-----BEGIN CERTIFICATE-----" at offset 0,
            // the label runs from 11 to labelEnd 22, giving "CERTIFICATE".
            var labelEnd = text.IndexOf("-----", begin + 11, StringComparison.Ordinal);
            if (labelEnd < 0)
            {
                // A truncated header, or a missing END marker below, ends the whole scan, so later
                // blocks in the text are not returned.
                yield break;
            }
            var label = text[(begin + 11)..labelEnd];
            var endMarker = "-----END " + label + "-----";
            // The END marker must repeat the exact BEGIN label; a mismatched pair is not treated
            // as a block.
            var end = text.IndexOf(endMarker, labelEnd, StringComparison.Ordinal);
            if (end < 0)
            {
                yield break;
            }
            // The body starts after the five closing dashes. Trimming removes a trailing '\r' from
            // CRLF lines, and lines containing ':' (PEM header fields) are left out of the base64.
            var b64 = string.Concat(text[(labelEnd + 5)..end].Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains(':')));
            byte[]? der = null;
            try
            {
                // Invalid base64 skips only this block; the scan still continues past its END
                // marker.
                der = Convert.FromBase64String(b64);
            }
            catch
            {
            }
            if (der != null)
            {
                yield return (label, der);
            }
            pos = end + endMarker.Length;
        }
    }

    // Known PEM labels decide the kind directly; otherwise the blob is tried
    // as a certificate, a PKCS#7/CMS SignedData, and a certificate request.
    private static IEnumerable<CertObject> FromDer(byte[] der, string? label)
    {
        var items = new List<CertObject>();
        switch (label)
        {
            case "RSA PRIVATE KEY":
            case "DSA PRIVATE KEY":
            case "EC PRIVATE KEY":
            case "PRIVATE KEY":
            case "ENCRYPTED PRIVATE KEY":
            case "OPENSSH PRIVATE KEY":
                // Key blobs are stored undecoded here; KeyInfo(CertObject) decodes them later to
                // report algorithm and size.
                items.Add(new CertObject { Kind = "Private key", Der = der, Label = label });
                return items;
            case "RSA PUBLIC KEY":
            case "PUBLIC KEY":
                items.Add(new CertObject { Kind = "Public key", Der = der, Label = label });
                return items;
            case "CERTIFICATE REQUEST":
            case "NEW CERTIFICATE REQUEST":
                try
                {
                    // Signature validation is skipped, so a request with a bad or unsupported
                    // signature still loads for viewing.
                    var req = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.SkipSignatureValidation);
                    items.Add(new CertObject { Kind = "Certificate request", Der = der, Request = req });
                }
                catch
                {
                    // A labelled request that fails to parse is still listed, with Request left
                    // null.
                    items.Add(new CertObject { Kind = "Certificate request", Der = der });
                }
                return items;
            case "PKCS7":
            case "CMS":
                // PKCS7 and CMS labels get no fallback: if the structure is not SignedData with
                // certificates, the block gives no items.
                items.AddRange(Pkcs7(der));
                return items;
        }

        try
        {
            // Labels not matched above, and raw DER, are tried as a certificate first.
            var cert = X509CertificateLoader.LoadCertificate(der);
            items.Add(new CertObject { Kind = "Certificate", Der = der, Certificate = cert });
            return items;
        }
        catch
        {
        }
        items.AddRange(Pkcs7(der));
        // The request attempt runs only for unlabelled DER; a labelled block with an unknown label
        // has already been handled by its label.
        if (items.Count == 0 && label == null)
        {
            try
            {
                var req = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.SkipSignatureValidation);
                items.Add(new CertObject { Kind = "Certificate request", Der = der, Request = req });
            }
            catch
            {
            }
        }
        if (items.Count == 0 && label != null)
        {
            // The fallback kind is the label in sentence case, for example "X509 CRL" becomes
            // "x509 crl" and then "X509 crl".
            items.Add(new CertObject { Kind = char.ToUpperInvariant(label.ToLowerInvariant()[0]) + label.ToLowerInvariant()[1..], Der = der, Label = label });
        }
        return items;
    }
    private static List<CertObject> Pkcs7(byte[] der)
    {
        var items = new List<CertObject>();
        try
        {
            // ContentInfo: OID, [0] content, SignedData: version, digests,
            // encapContentInfo, [0] certificates.
            var ci = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
            if (ci.ReadObjectIdentifier() != "1.2.840.113549.1.7.2") // signed-data
            {
                return items;
            }
            // The content sits inside an explicit [0] wrapper around the SignedData SEQUENCE.
            var sd = ci.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
            // Skips version, digestAlgorithms and encapContentInfo to reach the optional
            // certificates field.
            sd.ReadInteger();
            sd.ReadSetOf();
            sd.ReadSequence();
            var certTag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
            // The certificates field is optional, so its [0] tag is checked before reading.
            if (sd.HasData && sd.PeekTag().HasSameClassAndValue(certTag))
            {
                var certs = sd.ReadSetOf(certTag);
                while (certs.HasData)
                {
                    // ReadEncodedValue keeps each element's own tag and length, giving a complete
                    // DER certificate.
                    var b = certs.ReadEncodedValue().ToArray();
                    try
                    {
                        // Elements that do not load as X.509 certificates are skipped without
                        // stopping the loop.
                        items.Add(new CertObject { Kind = "Certificate", Der = b, Certificate = X509CertificateLoader.LoadCertificate(b) });
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        return items;
    }
    public static string CommonName(X500DistinguishedName name)
        => Rdns(name).FirstOrDefault(r => r.Name == "Common name").Value;

    public static List<(string Name, string Value)> Rdns(X500DistinguishedName name)
    {
        var list = new List<(string Name, string Value)>();
        try
        {
            // GetSingleElementType throws on a multi-valued RDN, which switches to the text
            // fallback below.
            foreach (var rdn in name.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                var oid = rdn.GetSingleElementType().Value ?? "";
                list.Add((OidLabel(oid, rdn.GetSingleElementType().FriendlyName), rdn.GetSingleElementValue() ?? ""));
            }
        }
        catch
        {
            // The fallback splits the formatted name at every comma and keeps parts that have an
            // '=' after their first character.
            foreach (var part in name.Name.Split(','))
            {
                var eq = part.IndexOf('=');
                if (eq > 0)
                {
                    list.Add((part[..eq].Trim(), part[(eq + 1)..].Trim()));
                }
            }
        }
        return list;
    }

    private static string OidLabel(string oid, string? friendly) => oid switch
    {
        "2.5.4.3" => "Common name",
        "2.5.4.6" => "Country",
        "2.5.4.7" => "Locality",
        "2.5.4.8" => "State",
        "2.5.4.10" => "Organization",
        "2.5.4.11" => "Org. unit",
        "2.5.4.5" => "Serial number",
        "1.2.840.113549.1.9.1" => "Email",
        "2.5.4.97" => "Org. identifier",
        _ => friendly ?? oid,
    };
    public static List<string> AltNames(X509Certificate2 cert)
    {
        var names = new List<string>();
        foreach (var ext in cert.Extensions)
        {
            if (ext is X509SubjectAlternativeNameExtension san)
            {
                // Only DNS and IP entries are listed; other name types in the extension are not
                // shown.
                names.AddRange(san.EnumerateDnsNames().Select(n => "DNS: " + n));
                names.AddRange(san.EnumerateIPAddresses().Select(ip => "IP: " + ip));
            }
        }
        return names;
    }
    public static string KeyInfo(X509Certificate2 cert)
    {
        var oid = cert.PublicKey.Oid;
        try
        {
            using var rsa = cert.GetRSAPublicKey();
            // Only RSA and ECDSA get a size; other algorithms, or a failed key decode, fall back
            // to the OID name.
            if (rsa != null)
            {
                return $"RSA {rsa.KeySize} bits";
            }
            using var ec = cert.GetECDsaPublicKey();
            if (ec != null)
            {
                return $"ECDSA {ec.KeySize} bits";
            }
        }
        catch
        {
        }
        return oid.FriendlyName ?? oid.Value ?? "Unknown";
    }

    // A CertificateRequest has its own PublicKey (SubjectPublicKeyInfo), so
    // the size comes from that.
    public static string KeyInfo(CertObject o)
    {
        if (o.Certificate != null)
        {
            return KeyInfo(o.Certificate);
        }
        if (o.Request != null)
        {
            var pk = o.Request.PublicKey;
            try
            {
                using var rsa = pk.GetRSAPublicKey();
                if (rsa != null)
                {
                    return $"RSA {rsa.KeySize} bits";
                }
                using var ec = pk.GetECDsaPublicKey();
                if (ec != null)
                {
                    return $"ECDSA {ec.KeySize} bits";
                }
            }
            catch
            {
            }
            return pk.Oid.FriendlyName ?? pk.Oid.Value ?? "Unknown";
        }
        // Keys: try the known encodings to find the algorithm and size.
        try
        {
            if (o.Kind == "Public key")
            {
                using var rsa = RSA.Create();
                // Tries SubjectPublicKeyInfo first, then a bare PKCS#1 RSAPublicKey, then an EC
                // SubjectPublicKeyInfo; the first import that succeeds decides the text.
                try { rsa.ImportSubjectPublicKeyInfo(o.Der, out _); return $"RSA {rsa.KeySize} bits"; } catch { }
                try { rsa.ImportRSAPublicKey(o.Der, out _); return $"RSA {rsa.KeySize} bits"; } catch { }
                using var ec = ECDsa.Create();
                try { ec.ImportSubjectPublicKeyInfo(o.Der, out _); return $"ECDSA {ec.KeySize} bits"; } catch { }
            }
            else if (o.Kind == "Private key")
            {
                // Encrypted and OpenSSH keys are described by label alone, without an import
                // attempt.
                if (o.Label == "ENCRYPTED PRIVATE KEY")
                {
                    return "Encrypted (PKCS#8)";
                }
                if (o.Label == "OPENSSH PRIVATE KEY")
                {
                    return "OpenSSH private key";
                }
                using var rsa = RSA.Create();
                // Import order is PKCS#8 RSA, PKCS#1 RSA, PKCS#8 EC, then SEC1 EC private key.
                try { rsa.ImportPkcs8PrivateKey(o.Der, out _); return $"RSA {rsa.KeySize} bits"; } catch { }
                try { rsa.ImportRSAPrivateKey(o.Der, out _); return $"RSA {rsa.KeySize} bits"; } catch { }
                using var ec = ECDsa.Create();
                try { ec.ImportPkcs8PrivateKey(o.Der, out _); return $"ECDSA {ec.KeySize} bits"; } catch { }
                try { ec.ImportECPrivateKey(o.Der, out _); return $"ECDSA {ec.KeySize} bits"; } catch { }
            }
        }
        catch
        {
        }
        // Reached when no import matched; the PEM label is preferred over the kind.
        return o.Label.Length > 0 ? o.Label : o.Kind;
    }
    public static string Fingerprint(byte[] der, HashAlgorithmName alg)
    {
        // Any algorithm other than SHA1 gives SHA-256. The 32 digest bytes become 32 hex pairs
        // with 31 colons, 95 characters; SHA-1 gives 59.
        var hash = alg == HashAlgorithmName.SHA1 ? SHA1.HashData(der) : SHA256.HashData(der);
        return string.Join(":", hash.Select(b => b.ToString("X2")));
    }

    public static string ExtensionName(X509Extension e) => e.Oid?.Value switch
    {
        "2.5.29.17" => "Subject alternative names",
        "2.5.29.15" => "Key usage",
        "2.5.29.37" => "Extended key usage",
        "2.5.29.19" => "Basic constraints",
        "2.5.29.14" => "Subject key identifier",
        "2.5.29.35" => "Authority key identifier",
        "2.5.29.31" => "CRL distribution points",
        "2.5.29.32" => "Certificate policies",
        "1.3.6.1.5.5.7.1.1" => "Authority information access",
        "1.3.6.1.4.1.11129.2.4.2" => "Certificate transparency",
        _ => e.Oid?.FriendlyName ?? e.Oid?.Value ?? "Extension",
    };
    public static string ExtensionValue(X509Extension e)
    {
        try
        {
            switch (e)
            {
                case X509KeyUsageExtension ku:
                    // KeyUsages is a flags enum, so its text is a comma-separated list of the set
                    // flags.
                    return ku.KeyUsages.ToString();
                case X509BasicConstraintsExtension bc:
                    // For example, a CA with a path length limit of 0 shows as "CA, path length
                    // 0".
                    return bc.CertificateAuthority ? "CA" + (bc.HasPathLengthConstraint ? $", path length {bc.PathLengthConstraint}" : "") : "Not a CA";
                case X509EnhancedKeyUsageExtension eku:
                    return string.Join(", ", eku.EnhancedKeyUsages.Cast<Oid>().Select(o => o.FriendlyName ?? o.Value));
            }
            var data = new AsnEncodedData(e.Oid, e.RawData);
            // Other extensions use the platform's multi-line formatting; an empty result or any
            // exception falls back to the raw bytes in hex.
            var s = data.Format(true).Trim();
            return s.Length > 0 ? s : Convert.ToHexString(e.RawData);
        }
        catch
        {
            return Convert.ToHexString(e.RawData);
        }
    }
}
