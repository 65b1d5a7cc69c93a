using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

// SelfCheck and several tests set process-wide environment variables, so no two tests run at once.
[assembly: AvaloniaTestApplication(typeof(JalveTix.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveTix.Tests;

internal static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Settings, desktop entries and instances go to a folder of the test run, never the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        string home = Temp();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        Environment.SetEnvironmentVariable("APPDIR", null);
    }

    public static string Temp()
    {
        string folder = Path.Combine(Path.GetTempPath(), "valteren-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Repo
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent!;
            return folder.FullName;
        }
    }

    private static readonly Lazy<string> StandInAppDir = new(() =>
    {
        string folder = Temp();
        using var python = Process.Start("python3", [Path.Combine(Repo, "stubs", "appdir.py"), folder]);
        python.WaitForExit();
        Assert.Equal(0, python.ExitCode);
        return folder;
    });

    /// <summary>
    /// Makes the stand-in AppDir's payload the one that the launcher finds, as in an AppImage.
    /// </summary>
    public static void UseAppDir() => Environment.SetEnvironmentVariable("APPDIR", StandInAppDir.Value);

    /// <summary>
    /// A user's base game, update and prod.keys, in a new folder.
    /// </summary>
    public static (string Base, string Update, string Keys) UserFiles()
    {
        string folder = Temp();
        var files = (Path.Combine(folder, "violet base.xci"), Path.Combine(folder, "update 4.0.0.nsp"),
            Path.Combine(folder, "prod.keys"));
        File.WriteAllBytes(files.Item1, RandomNumberGenerator.GetBytes(4096));
        File.WriteAllBytes(files.Item2, RandomNumberGenerator.GetBytes(2048));
        File.WriteAllText(files.Item3, "header_key = 00112233445566778899aabbccddeeff\n");
        return files;
    }

    /// <summary>
    /// An installation folder whose game file exists, with its build-revision marker current.
    /// The launcher settings point at it.
    /// </summary>
    public static string InstalledTarget()
    {
        string target = Temp();
        Directory.CreateDirectory(Path.GetDirectoryName(Install.Game(target))!);
        File.WriteAllText(Install.Game(target), "synthetic game");
        File.WriteAllText(Install.BuildRevisionFile(target), Program.GameBuildRevision);
        new UserState { Target = target }.Save();
        return target;
    }

    public static T Find<T>(ILogical root, Func<T, bool> match) where T : class, ILogical =>
        root.GetLogicalDescendants().OfType<T>().First(match);

    public static Button Button(ILogical root, string content) => Find<Button>(root, b => b.Content as string == content);

    public static bool Shows(ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Runs the UI thread's queued work until the condition holds, for at most two minutes.
    /// </summary>
    public static void WaitFor(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(2), "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
