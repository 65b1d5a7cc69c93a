using System.Security.Cryptography;
using System.Text;

namespace KarPurLauncher;

/// <summary>
/// Decides which launcher.json a launcher copy uses: the shared one in the settings folder, or,
/// once this copy chose to start fresh, the one beside the launcher. The choice is kept per copy.
/// </summary>
internal sealed class LauncherSettingsProfile
{
    private readonly string launcherPath;
    private readonly string settingsDirectory;

    private LauncherSettingsProfile(string launcherPath, string settingsDirectory)
    {
        this.launcherPath = Path.GetFullPath(launcherPath);
        this.settingsDirectory = settingsDirectory;
    }

    public static LauncherSettingsProfile Create(string launcherPath, string settingsDirectory) =>
        new(launcherPath, settingsDirectory);

    /// <summary>
    /// The first 8 bytes of the SHA-256 of the full launcher path, as 16 lowercase hex digits.
    /// </summary>
    public static string InstanceId(string launcherPath) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(launcherPath))))[..16];

    public string LegacyFile => Path.Combine(settingsDirectory, "launcher.json");

    public string LocalSettingsFile => Path.Combine(Path.GetDirectoryName(launcherPath)!, "launcher.json");

    private string ChoiceFile => Path.Combine(settingsDirectory, "profiles", InstanceId(launcherPath) + ".choice");

    public bool NeedsChoice => File.Exists(LegacyFile) && !File.Exists(ChoiceFile);

    public bool IsFreshSelected => File.Exists(ChoiceFile) && File.ReadAllText(ChoiceFile).Trim() == "fresh";

    public string Select(bool useLegacy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ChoiceFile)!);
        File.WriteAllText(ChoiceFile, useLegacy ? "shared" : "fresh");
        return Resolve();
    }

    public string Resolve() => IsFreshSelected ? LocalSettingsFile : LegacyFile;
}
