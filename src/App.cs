/*
 * Starts the desktop app in the dark Fluent theme, then picks its first window. Unless launched
 * with --smoke-test, and while settings still need a choice, a settings-choice window comes first;
 * when the user picks legacy or local settings, it applies that pick, opens the main window and
 * closes itself. Otherwise the main window opens directly.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace JalveTix;

internal sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (!(desktop.Args?.Contains("--smoke-test") == true) && UserState.NeedsSettingsChoice)
            {
                var choice = new SettingsChoiceWindow(
                    UserState.LegacySettingsFile,
                    UserState.LocalSettingsFile);
                choice.ChoiceMade += useLegacy =>
                {
                    try
                    {
                        UserState.SelectSettings(useLegacy);
                        var main = new MainWindow(
                            smoke: false);
                        desktop.MainWindow = main;
                        main.Show();
                        choice.Close();
                    }
                    catch (Exception exception)
                    {
                        // If applying the settings or building the main window throws, the choice
                        // window stays open and shows the message so the user can pick again.
                        choice.ShowError(exception.Message);
                    }
                };
                desktop.MainWindow = choice;
            }
            else
            {
                desktop.MainWindow = new MainWindow(
                    smoke: desktop.Args?.Contains("--smoke-test") == true);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
