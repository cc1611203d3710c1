/*
 * Returns the first existing ffmpeg executable, checking the application directory before each
 * PATH folder in order, and throws FileNotFoundException when none is found.
 */
namespace DokuView.Services;

/// <summary>Finds the ffmpeg program that the H.264 transport starts.</summary>
public static class FfmpegRuntime
{
    public static string Resolve()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var shipped = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(shipped)) return shipped;
        // An unset PATH yields no folders, and empty segments from doubled separators are skipped.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException($"FFmpeg not found: place {name} beside DokuView or add it to PATH.");
    }
}
