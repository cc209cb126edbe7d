using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JALLAVAN.Revit;

/// <summary>Connection settings kept beside the Revit add-in.</summary>
public sealed class AddinSettings
{
    public const string DefaultServer = "https://jallavan.example";

    /// <summary>The website. JALLAVAN_SERVER overrides it for local testing.</summary>
    public string EffectiveServer =>
        (Environment.GetEnvironmentVariable("JALLAVAN_SERVER")
            is { Length: > 0 } env ? env : Server).TrimEnd('/');

    /// <summary>
    /// The settings live under the roaming application data folder, one file per Windows user,
    /// which matches the user DPAPI binds the session to.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JALLAVAN", "revit-settings.json");

    public static AddinSettings Load()
    {
        // A missing, unreadable or malformed file falls back to defaults, so a damaged settings
        // file never stops the add-in from loading.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AddinSettings>(File.ReadAllText(FilePath))
                       ?? new AddinSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return new AddinSettings();
    }

    public void Save()
    {
        // The JALLAVAN folder may not exist on first save; creating it is a no-op when it does.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The installation's website.</summary>
    public string Server { get; set; } = DefaultServer;

    /// <summary>Who is signed in there, shown in the panel.</summary>
    public string Email { get; set; } = "";

    /// <summary>The session, encrypted for the signed-in Windows user.</summary>
    public string? ProtectedSession { get; set; }

    /// <summary>The session, in memory only.</summary>
    [JsonIgnore]
    public string? Session
    {
        // A session that cannot be decrypted, for example one copied from another Windows account,
        // reads as null, which the panel can treat as signed out.
        get => ProtectedSession is null ? null : Unprotect(ProtectedSession);
        // Only the encrypted form is a serialized property, so assigning null here also clears
        // what Save writes to disk.
        set => ProtectedSession = value is null ? null : Protect(value);
    }

    private static string Protect(string plain) =>
        Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(plain), protect: true));

    /// <summary>
    /// FormatException covers text that is not base64; InvalidOperationException covers DPAPI
    /// refusing the blob.
    /// </summary>
    private static string? Unprotect(string stored)
    {
        try
        {
            return Encoding.UTF8.GetString(
                Transform(Convert.FromBase64String(stored), protect: false));
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, nint entropy, nint reserved,
        nint prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref Blob input, nint description, nint entropy, nint reserved,
        nint prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    // Windows Data Protection ties the secret to the signed-in user. No
    // other passphrase is available without putting another secret beside
    // it. UI_FORBIDDEN (1): do not raise a prompt.
    private const int UiForbidden = 1;

    // Transform for DPAPI. Pinning is explicit because the struct needs the address.
    private static byte[] Transform(byte[] data, bool protect)
    {
        // The array is pinned so the garbage collector cannot move it while DPAPI reads through
        // the raw address in the Blob.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var input = new Blob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
        Blob output = default;

        try
        {
            var ok = protect
                ? CryptProtectData(ref input, "JALLAVAN session", 0, 0, 0, UiForbidden, ref output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, ref output);
            // GetLastWin32Error is valid here only because the imports set SetLastError.
            if (!ok)
                throw new InvalidOperationException(
                    $"DPAPI failed with {Marshal.GetLastWin32Error()}.");

            // The output buffer belongs to Windows; it is copied into managed memory before the
            // finally block frees it with LocalFree.
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            handle.Free();
            if (output.Data != 0) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Field order and types must match the native DATA_BLOB layout: a 32-bit size followed by a
    /// pointer.
    /// </summary>
    private struct Blob
    {
        public int Size;
        public nint Data;
    }
}
