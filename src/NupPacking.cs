/*
 * Backs a NUP packing run done by the tools/pack_nup.py script. Validate checks the chosen files
 * and installed tools and returns a message for the first problem, or null when everything passes.
 * Arguments builds the script's command line. Stage reduces the script's output to the few
 * progress stages worth showing.
 */
namespace JalveTix;

internal static class NupPacking
{
    public static string? Validate(string root, string basePath, string update, string dlc, string keys, string output)
    {
        if (string.IsNullOrWhiteSpace(root)) return "Choose an installation folder in Setup first.";
        if (!File.Exists(basePath)) return "Choose a valid base game file.";
        if (!File.Exists(update)) return "Choose a valid update file.";
        // The DLC is optional: an empty string skips this check, and Arguments then leaves out the
        // --dlc option.
        if (dlc.Length > 0 && !File.Exists(dlc)) return "The DLC file was not found.";
        if (!File.Exists(keys)) return "Choose your prod.keys on the Setup page.";
        if (string.IsNullOrWhiteSpace(output)) return "Choose an output NUP file.";
        if (!File.Exists(Install.Python(root)) || !File.Exists(Path.Combine(root, "tools", "pack_nup.py")) ||
            !File.Exists(Path.Combine(root, "toolchain", "hactool", "hactool")))
            return "The packing tools are missing from the installation. Run Install / update / repair in Setup first.";
        return null;
    }

    public static List<string> Arguments(string output, string basePath, string update, string dlc, string keys,
        bool compress)
    {
        List<string> args =
        [
            Path.Combine("tools", "pack_nup.py"), output, "--base", basePath, "--update", update, "--keys", keys
        ];
        if (dlc.Length > 0) args.AddRange(["--dlc", dlc]);
        if (compress) args.Add("--compress");
        return args;
    }

    public static string? Stage(string line)
    {
        // The GUI only needs the few stable top-level stages of the packager's log.
        var text = line.Length > 11 && line[0] == '[' && line[9] == ']' && line[10] == ' ' ? line[11..] : line;
        // Any line that is not one of these stages returns null, so callers can drop it.
        return text is "Reading base game and update..." or "Extracting the base RomFS..." or "Merging the update RomFS..." or
            "Extracting the merged update RomFS..." or "Cleaning up temporary files..." ||
                  text.StartsWith("Reading DLC ", StringComparison.Ordinal) &&
                  text.EndsWith("...", StringComparison.Ordinal) ||
                  text.StartsWith("Writing ", StringComparison.Ordinal) &&
                  text.EndsWith(" NUP titles...", StringComparison.Ordinal)
            ? text
            : null;
    }
}
