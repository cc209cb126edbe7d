using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JALLAVAN.Revit;

/// <summary>
///   Server, sign-in and how materials are applied, kept in the user's
///   roaming application data.
/// </summary>
public sealed class AddinSettings
{
    public const string DefaultServer = "https://jallavan.com";

    /// <summary>
    /// Makes DPAPI fail rather than show a prompt inside Revit.
    /// </summary>
    const int UiForbidden = 1;

    public string Server { get; set; } = DefaultServer;
    public string Email { get; set; } = "";

    /// <summary>
    ///   "paint" applies by painting the material onto faces. Any other value
    ///   assigns the material to the picked elements themselves.
    /// </summary>
    public string ApplyMode { get; set; } = "element";

    /// <summary>
    /// Derived from ApplyMode, so it is kept out of the file.
    /// </summary>
    [JsonIgnore]
    public bool PaintOnly => string.Equals(ApplyMode, "paint", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///   The session, held protected so nothing else running as another user
    ///   — or a readable copy of the settings — can lift it. DPAPI ties it to
    ///   this Windows account.
    /// </summary>
    public string? ProtectedSession { get; set; }

    static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "JALLAVAN", "revit-settings.json");

    /// <summary>
    ///   The JALLAVAN_SERVER environment variable, when set, wins over the
    ///   setting.
    /// </summary>
    [JsonIgnore]
    public string EffectiveServer =>
        (System.Environment.GetEnvironmentVariable("JALLAVAN_SERVER") is { Length: > 0 } env
            ? env : Server).TrimEnd('/');

    public static AddinSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var raw = File.ReadAllText(FilePath);
                // A file holding just "null" deserializes to null and falls back to defaults.
                var loaded = JsonSerializer.Deserialize<AddinSettings>(raw) ?? new AddinSettings();

                // A plaintext token coming off disk means an older drop wrote
                // it in the clear. Put it right on first read rather than
                // waiting for the next sign-in.
                if (raw.Contains("\"Session\""))
                {
                    // Session is ignored by the serializer, so the clear value is never read into
                    // loaded; saving rewrites the file without it, and that user signs in again. A
                    // failed rewrite still returns the loaded settings.
                    try { loaded.Save(); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
                return loaded;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or malformed file gives defaults, which means signed out.
        return new AddinSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    [JsonIgnore]
    public string? Session
    {
        // Unprotect returns null on any failure, so a value protected under another account reads
        // as signed out rather than throwing.
        get => ProtectedSession is { } stored ? Unprotect(stored) : null;
        set => ProtectedSession = value is null ? null : Protect(value);
    }

    /// <summary>
    ///   Protects with the CURRENT USER's key. Machine scope lets a second
    ///   account open the store file, which then hands that account someone
    ///   else's session. The cost: Revit must run as the same account that
    ///   signed in. The safe direction to be wrong in.
    /// </summary>
    static string Protect(string plain) =>
        Convert.ToBase64String(Transform(System.Text.Encoding.UTF8.GetBytes(plain), protect: true));

    static string? Unprotect(string stored)
    {
        // FormatException covers damaged base64; InvalidOperationException covers DPAPI refusing
        // the blob.
        try { return System.Text.Encoding.UTF8.GetString(Transform(Convert.FromBase64String(stored), protect: false)); }
        catch (Exception e) when (e is FormatException or InvalidOperationException) { return null; }
    }

    static byte[] Transform(byte[] data, bool protect)
    {
        // Pinned so the collector cannot move the array while native code reads through the
        // pointer. Freed in finally.
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var inBlob = new Blob { Size = data.Length, Data = input.AddrOfPinnedObject() };
        // DPAPI allocates the output buffer itself; it must be released with LocalFree, never by
        // .NET.
        var output = new Blob();

        try
        {
            if (!(protect
                    ? CryptProtectData(ref inBlob, "JALLAVAN session", nint.Zero, nint.Zero, nint.Zero, UiForbidden, ref output)
                    : CryptUnprotectData(ref inBlob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, UiForbidden, ref output)))
            {
                // GetLastWin32Error is meaningful here because the imports set SetLastError.
                throw new InvalidOperationException($"DPAPI failed with {Marshal.GetLastWin32Error()}.");
            }

            var result = new byte[output.Size];
            // Copied out before finally frees the native buffer.
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Field order and types must match the native DATA_BLOB: a 32-bit size, then a pointer.
    /// </summary>
    struct Blob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy,
                                        IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
                                          IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);
}
