/*
 * Finds payload.zip by checking the application base directory, then the executable's directory,
 * then the usr/lib/karpur folder under APPDIR when APPDIR is set; the first existing file wins. If
 * none exists, it throws FileNotFoundException. The message depends on whether APPDIR is set and
 * lists every path it checked.
 */
using System.Linq;

namespace JalveTix;

internal static class BundledFiles
{
    public static string Payload()
    {
        string?[] candidates =
        [
            AppContext.BaseDirectory,
            Path.GetDirectoryName(Environment.ProcessPath),
            Environment.GetEnvironmentVariable("APPDIR") is { Length: > 0 } appDir
                ? Path.Combine(appDir, "usr", "lib", "karpur")
                : null
        ];

        // Blank candidates are skipped and duplicates removed, so a folder that appears twice is
        // probed once.
        foreach (var directory in candidates.Where(directory => !string.IsNullOrWhiteSpace(directory)).Distinct())
        {
            var payload = Path.Combine(directory!, "payload.zip");
            if (File.Exists(payload))
            {
                return payload;
            }
        }

        var reason = Environment.GetEnvironmentVariable("APPDIR") is { Length: > 0 }
            ? "The source package is missing from this AppImage."
            : "The Linux executable has no source package beside it. Run the .AppImage file or extract the complete Linux folder package.";
        throw new FileNotFoundException(
            reason + " Checked: " + string.Join(", ", candidates
                .Where(directory => !string.IsNullOrWhiteSpace(directory))
                .Distinct()
                .Select(directory => Path.Combine(directory!, "payload.zip"))));
    }
}
