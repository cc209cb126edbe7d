using System.IO;

namespace JALLAVAN.Revit;

/// <summary>
///   A small diary of what the plug-in did, kept in the user's local
///   application data, because when something behaves oddly inside Revit
///   there is no other way to see it.
/// </summary>
public static class AddinLog
{
    /// <summary>
    /// LocalApplicationData does not roam, so the log stays on the machine where Revit ran.
    /// </summary>
    static readonly string File = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "JALLAVAN", "revit-addin.log");

    /// <summary>
    /// Static, so every caller in the process shares this one lock object.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>
    /// One time-stamped line. A log that cannot be written is not worth failing the caller for.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{System.Environment.NewLine}");
            }
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException) { }
    }
}
