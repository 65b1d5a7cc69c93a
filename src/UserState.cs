/*
 * Holds the launcher's per-user choices and stores them as indented JSON. The file location comes
 * from a LauncherSettingsProfile built from the launcher's own path and the config directory.
 * Because that profile is rebuilt on every access, Load and Save resolve the location afresh each
 * time. Load also moves the target to the AppImage's folder when that folder holds an installed
 * game and the saved target does not. Save writes a temporary file and then moves it over the real
 * one.
 */
using System.Linq;
using System.Text.Json;
using KarPurLauncher;

namespace JalveTix;

internal sealed class UserState
{
    public static bool IsSteamDeck
    {
        get
        {
            // A SteamDeck variable equal to "1" answers true before any file is read.
            if (Environment.GetEnvironmentVariable("SteamDeck") == "1")
            {
                return true;
            }

            try
            {
                var osRelease = File.ReadAllLines("/etc/os-release");
                if (osRelease.Any(line => line.Trim().Equals("ID=steamos", StringComparison.OrdinalIgnoreCase) ||
                                          line.Trim().Equals("ID=\"steamos\"", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                // Falls back to DMI data: vendor Valve with product Jupiter or Galileo. Any read
                // failure, such as a missing file, yields false.
                return File.ReadAllText("/sys/class/dmi/id/board_vendor").Trim() == "Valve" &&
                       File.ReadAllText("/sys/class/dmi/id/product_name").Trim() is "Jupiter" or "Galileo";
            }
            catch
            {
                return false;
            }
        }
    }

    public string Target { get; set; } = DefaultTarget;
    public string Base { get; set; } = "";
    public string Update { get; set; } = "";
    public string Keys { get; set; } = "";
    public string Firmware { get; set; } = "";
    public string Dlc { get; set; } = "";
    public string Colour { get; set; } = "auto";
    /// <summary>
    /// Initialisers run on construction, including deserialisation, so a property absent from the
    /// JSON keeps its default.
    /// </summary>
    public bool DeckControls { get; set; } = IsSteamDeck;

    public static string DirectoryPath
    {
        get
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")
                         ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(config, "karpur-linux");
        }
    }

    private static string LauncherPath
    {
        get
        {
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            if (!string.IsNullOrWhiteSpace(appImage))
            {
                return appImage;
            }

            // APPIMAGE names the image file itself and takes precedence over the process path.
            return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "KarPur-Linux-Launcher.AppImage");
        }
    }

    /// <summary>
    /// Every access creates a new profile, so the properties below never share one instance.
    /// </summary>
    public static LauncherSettingsProfile SettingsProfile => LauncherSettingsProfile.Create(LauncherPath, DirectoryPath);

    public static bool NeedsSettingsChoice => SettingsProfile.NeedsChoice;

    public static string LegacySettingsFile => SettingsProfile.LegacyFile;

    public static string LocalSettingsFile => SettingsProfile.LocalSettingsFile;

    public static string SelectSettings(bool useLegacy) => SettingsProfile.Select(useLegacy);

    private static string FilePath => SettingsProfile.Resolve();

    private static string DefaultTarget =>
        Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
            "karpur-linux", "instances", LauncherSettingsProfile.InstanceId(LauncherPath));

    public static UserState Load()
    {
        var profile = SettingsProfile;
        // A missing file or a JSON null gives a default state; malformed JSON throws.
        var state = File.Exists(FilePath) ? JsonSerializer.Deserialize<UserState>(File.ReadAllText(FilePath)) ?? new UserState() : new UserState();

        // A new AppImage path gets a new default install folder. If the AppImage
        // folder already contains the build and the target does not, reuse it in place.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        var appDir = string.IsNullOrWhiteSpace(appImage) ? null : Path.GetDirectoryName(appImage);
        // Example: APPIMAGE=/opt/k/KarPur.AppImage gives appDir /opt/k. If Install.Game(/opt/k)
        // exists and the saved target has no game, the target becomes /opt/k. This is skipped when
        // the profile reports a fresh selection.
        if (!profile.IsFreshSelected && appDir is not null &&
            File.Exists(Install.Game(appDir)) &&
            !File.Exists(Install.Game(state.Target)))
        {
            state.Target = appDir;
        }

        return state;
    }

    public void Save()
    {
        var file = FilePath;
        // A copy that writes the shared settings first keeps them without being asked later.
        if (!File.Exists(file) && file == LegacySettingsFile)
            SelectSettings(true);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Moving with overwrite replaces the settings in one step, so an interrupted write leaves
        // only the .tmp file and not a partly written settings file.
        File.Move(temp, file, true);
    }
}
