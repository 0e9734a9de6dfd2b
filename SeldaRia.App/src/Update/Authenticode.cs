using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SeldaRia.App.Update;

/// <summary>The Windows code signature of a file: whether it is signed and valid (WinVerifyTrust), and who signed it.</summary>
public static class Authenticode
{
    public enum Status { Valid, Unsigned, Invalid }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint NoSignature = 0x800B0100;

    public static Status Check(string path)
    {
        if (!OperatingSystem.IsWindows()) return Status.Unsigned;
        var file = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = 2,          // WTD_UI_NONE
                UnionChoice = 1,       // WTD_CHOICE_FILE
                File = filePtr,
                ProviderFlags = 0x1000, // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            var action = GenericVerifyV2;
            var result = (uint)WinVerifyTrust(-1, ref action, ref data);
            return result == 0 ? Status.Valid : result == NoSignature ? Status.Unsigned : Status.Invalid;
        }
        finally
        {
            Marshal.DestroyStructure<FileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>The signing certificate's subject, or null when the file is unsigned or can't be read.</summary>
    public static string? Signer(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057
            return X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or IOException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint Size;
        public string Path;
        public nint Handle;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref TrustData data);
}
