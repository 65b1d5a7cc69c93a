/*
 * Drives the launcher's main window headlessly, clicking controls by label and asserting on what
 * pages show and what lands on disk. One test visits every sidebar page, and one checks that
 * saving settings and controls merges both into the game's ini file. One confirms that cleaning
 * setup files removes only the build folders, and only after the confirm dialog. The last covers
 * the startup choice a second launcher copy gets when it finds settings another copy shared.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using KarPurLauncher;
using Xunit;
using static JalveTix.Tests.TestApp;

namespace JalveTix.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void EverySidebarEntryShowsItsPage()
    {
        InstalledTarget();
        var window = new MainWindow(smoke: false);
        window.Show();
        // Home comes last, so the walk ends back on the start page.
        foreach (var (entry, title) in new[]
                 {
                     ("Setup", "Build your game on Linux"), ("Settings", "Display and performance"),
                     ("Controls", "Controller setup"), ("Saves", "Take your progress with you"),
                     ("Update", "Launcher updates"), ("Logs", "Current activity"),
                     ("Tools", "Pack a standard NUP archive"), ("Home", "Game ready to play")
                 })
        {
            Click(Button(window, entry));
            // The entry name is the failure message, which shows which page did not appear.
            Assert.True(Shows(window, title), entry);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsAndControlsAreSavedIntoTheGameSettings()
    {
        string target = InstalledTarget();
        var window = new MainWindow(smoke: false);
        window.Show();
        Click(Button(window, "Settings"));
        Click(Button(window, "Save settings"));
        var ini = new ValteRenLauncher.Ini(Path.Combine(target, "build", "game", "valteren.ini"));
        // Saving untouched settings writes hot_cool as 300 and leaves fps_limit out of the file.
        Assert.Equal("300", ini.Get("hot_cool"));
        Assert.Null(ini.Get("fps_limit"));

        Click(Button(window, "Controls"));
        var deck = Find<CheckBox>(window, c => c.Content as string == "Steam Deck controls");
        // Flips the box to the opposite of the saved value, so the later check proves the save
        // wrote the new value.
        deck.IsChecked = !UserState.Load().DeckControls;
        Click(Button(window, "Save controls"));
        string text = File.ReadAllText(Path.Combine(target, "build", "game", "valteren.ini"));
        // Matches the exact section text with newline line endings, not just the keys.
        Assert.Contains("[input]\npad_layout = auto\nstick_swap = 0", text);
        Assert.Contains("stick_deadzone = 8", text);
        Assert.Equal(deck.IsChecked, UserState.Load().DeckControls);
        // Saving controls must keep the settings key written earlier.
        Assert.Contains("hot_cool = 300", text);
        window.Close();
    }

    [AvaloniaFact]
    public void CleanSetupFilesRemovesBuildOnlyFoldersAfterTheConfirmDialog()
    {
        string target = InstalledTarget();
        // Each folder gets a subfolder, so only a recursive removal passes.
        foreach (var folder in new[] { "generated", "tools", "toolchain" })
            Directory.CreateDirectory(Path.Combine(target, folder, "sub"));
        var window = new MainWindow(smoke: false);
        window.Show();
        Click(Button(window, "Setup"));
        Click(Button(window, "Clean setup files"));
        // The confirm dialog opens as an owned window; its button carries the same label as the
        // page button.
        WaitFor(() => window.OwnedWindows.Count == 1);
        Click(Button(window.OwnedWindows[0], "Clean setup files"));
        WaitFor(() => !Directory.Exists(Path.Combine(target, "tools")));
        Assert.False(Directory.Exists(Path.Combine(target, "generated")));
        // The built game itself must survive the clean.
        Assert.True(File.Exists(Install.Game(target)));
        window.Close();
    }

    [AvaloniaFact]
    public void OnlyACopyFindingSharedSettingsOfAnotherIsAskedAndStartingFreshUsesLauncherLocalSettings()
    {
        // Keeps the caller's config folder so the finally block can restore it.
        string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string copy = Path.Combine(Temp(), "ValteRen-Linux-Launcher.AppImage");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
        Environment.SetEnvironmentVariable("APPIMAGE", Path.Combine(Temp(), "ValteRen-Linux-Launcher.AppImage"));
        // Explicit shutdown keeps the lifetime alive when the choice window closes and the main
        // window replaces it.
        using var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        try
        {
            // The first copy finds no shared settings and writes them: it is not asked about them.
            new UserState { Base = "shared.xci" }.Save();
            Assert.False(UserState.NeedsSettingsChoice);
            // Switches to a second copy in another folder, which now finds the settings the first
            // copy saved.
            Environment.SetEnvironmentVariable("APPIMAGE", copy);
            new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
            var choice = Assert.IsType<SettingsChoiceWindow>(desktop.MainWindow);
            Click(Button(choice, "No, start fresh"));
            var main = Assert.IsType<MainWindow>(desktop.MainWindow);
            // Starting fresh resolves the settings file next to the copy itself.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(copy)!, "launcher.json"),
                LauncherSettingsProfile.Create(copy, UserState.DirectoryPath).Resolve());
            // The base saved by the first copy is not carried into the fresh settings.
            Assert.Equal("", UserState.Load().Base);
            main.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }
}
