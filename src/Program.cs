/*
 * Entry point that dispatches on command-line flags to a self-check, a headless prepare or a play
 * mode, and otherwise opens the Avalonia desktop window. Prepare validates the given input files
 * into a UserState and builds the installation, writing progress lines to stdout. Play runs the
 * installed game and returns its exit code. Headless failures go through Fail as one stderr line
 * with exit code 1. Version strings combine the assembly version with optional build-label and
 * source-revision metadata attributes.
 */
using Avalonia;
using System.Diagnostics;
using System.Reflection;

namespace JalveTix;

internal static class Program
{
    private static readonly Assembly LauncherAssembly = typeof(Program).Assembly;
    private static readonly Version AssemblyVersion =
        LauncherAssembly.GetName().Version ?? new Version(0, 1, 0, 0);
    private static readonly string? BuildLabel = Metadata("ValteRenBuildLabel");
    private static readonly string? SourceRevision = Metadata("ValteRenSourceRevision");

    /// <summary>
    /// Returns the value of the first AssemblyMetadataAttribute whose key matches exactly, or null
    /// when there is none.
    /// </summary>
    private static string? Metadata(string key) =>
        LauncherAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

    public static string Version => AssemblyVersion.ToString();
    public static string DisplayVersion => string.IsNullOrWhiteSpace(BuildLabel) ? Version : $"{Version} ({BuildLabel})";
    public static string GameBuildRevision => string.IsNullOrWhiteSpace(SourceRevision) ? Version : $"{Version}+{SourceRevision}";
    public static string BuildRevision => Version;
    /// <summary>
    /// True only when the variable is exactly "1".
    /// </summary>
    public static bool FromRecompLauncher => Environment.GetEnvironmentVariable("RECOMPLAUNCHER") == "1";

    [STAThread]
    public static int Main(string[] args)
    {
        // Flags are matched anywhere in args and tested in this order, so --self-check wins if
        // several are given; none of these modes opens the window.
        if (args.Contains("--self-check")) return SelfCheck.Run(args.Contains("--require-payload"));
        if (args.Contains("--prepare")) return Prepare(args);
        if (args.Contains("--play")) return Play(args);
        try
        {
            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            // A startup exception is written in full to a log in the user state folder, with only
            // its message on stderr and exit code 1.
            var log = Path.Combine(UserState.DirectoryPath, "launcher-start.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            File.WriteAllText(log, exception.ToString());
            Console.Error.WriteLine(
                $"PokiNative could not start. Details in {log}\n{exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Accepts both "--name value" and "--name=value", checking the separate form first. Returns
    /// null when the name is absent, or when it is the last argument and no "=" form exists;
    /// ["--target=/games/x"] yields "/games/x".
    /// </summary>
    private static string? Option(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        if (index >= 0 && index + 1 < args.Length) return args[index + 1];
        var prefix = name + "=";
        var directValue = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.Ordinal));
        return directValue is null ? null : directValue[prefix.Length..];
    }

    private static int Fail(string message)
    {
        // always exactly one line on stderr
        Console.Error.WriteLine(message.Replace("\r", " ").Replace("\n", " "));
        // Prepare and Play return this straight to Main as the process exit code.
        return 1;
    }

    /// <summary>
    /// Produces a stderr line of the form "wrong-input &lt;input&gt; &lt;reason&gt;", naming the
    /// input the reason is about.
    /// </summary>
    private static int WrongInput(string input, string reason) => Fail($"wrong-input {input} {reason}");

    private static int Prepare(string[] args)
    {
        // Missing options become empty strings, so later checks use Length or == "" instead of
        // null tests; File.Exists on "" is false.
        var state = new UserState
        {
            Target = Option(args, "--target") ?? "",
            Base = Option(args, "--game") ?? "",
            Update = Option(args, "--update") ?? "",
            Keys = Option(args, "--keys") ?? "",
            Dlc = Option(args, "--dlc") ?? "",
            Firmware = Option(args, "--firmware") ?? ""
        };

        if (string.IsNullOrWhiteSpace(state.Target)) return Fail("The --target installation folder is required.");
        if (!File.Exists(state.Base))
            return Fail("The base game (.xci, .nsp, or .nup) given with --game was not found.");

        // The extension tests ignore case, so GAME.NSP is accepted.
        var extension = Path.GetExtension(state.Base);
        var isNup = extension.Equals(".nup", StringComparison.OrdinalIgnoreCase);
        var isNsp = extension.Equals(".nsp", StringComparison.OrdinalIgnoreCase);
        var isXci = extension.Equals(".xci", StringComparison.OrdinalIgnoreCase);
        if (!isNup && !isNsp && !isXci)
            return Fail("The base game must be an .xci, .nsp, or .nup file.");

        // A .nup must come without --update, while an .xci or .nsp needs an existing update file.
        // The message differs for an empty path and a path that was not found.
        if (isNup && state.Update != "")
            return WrongInput("update", "The NUP package already supplies the game update; do not select a separate update.");
        if (!isNup && !File.Exists(state.Update))
            return WrongInput("update", state.Update == ""
                ? "An .xci or .nsp base game needs its 4.0.0 update (.nsp)."
                : "The update given with --update was not found.");

        // Rejects firmware given with a .nup when neither keys nor a DLC are given.
        if (state.Keys.Length == 0 && isNup && state.Dlc.Length == 0 && state.Firmware.Length > 0)
            return WrongInput("firmware", "Reading the firmware needs prod.keys, which a .nup alone does not: leave the firmware out to play with the free fonts, or give your prod.keys too.");
        // Keys are checked whenever they are given, and also when Install.KeysNeeded requires them
        // for this base, DLC and firmware.
        if (state.Keys.Length > 0 || Install.KeysNeeded(state.Base, state.Dlc, state.Firmware))
        {
            if (!File.Exists(state.Keys))
                return Fail(state.Keys.Length == 0
                    ? "prod.keys (--keys) are needed for an .xci or .nsp base game and for a DLC."
                    : "The prod.keys file given with --keys was not found.");
        }
        if (state.Dlc.Length > 0 && !File.Exists(state.Dlc))
            return Fail("The DLC file was not found.");
        // Install.FirmwareFound decides validity; the message only separates an existing file from
        // a path that does not exist.
        if (state.Firmware.Length > 0 && !Install.FirmwareFound(state.Firmware))
            return WrongInput("firmware", File.Exists(state.Firmware)
                ? "That file is not a .zip: choose a folder of your console's system NCA files or a .zip of one."
                : "The firmware given with --firmware was not found: choose a folder of your console's system NCA files or a .zip of one.");

        try
        {
            // GetResult blocks until the build ends and rethrows its exception directly rather
            // than as an AggregateException, so the catches below see InputProblemException
            // itself. The first callback discards its argument; progress goes through Report.
            Install.Build(state, _ => { }, CancellationToken.None, Report).GetAwaiter().GetResult();
            return 0;
        }
        catch (InputProblemException exception)
        {
            return WrongInput(exception.Input, exception.Message);
        }
        catch (Exception exception)
        {
            return Fail(exception.Message);
        }

        // Prints one stdout line per update, with the fraction clamped to 0..1 and two decimals in
        // invariant culture: 0.456 gives "progress 0.46 text" and 1.3 gives "progress 1.00 text".
        static void Report(double fraction, string text)
        {
            Console.WriteLine(
                "progress "
                + Math.Clamp(fraction, 0, 1).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + " " + text);
        }
    }

    private static int Play(string[] args)
    {
        var target = Option(args, "--target");
        if (string.IsNullOrWhiteSpace(target)) return Fail("The --target installation folder is required.");
        // A relative target resolves against the current directory before the game executable is
        // looked up in it.
        target = Path.GetFullPath(target);
        if (!File.Exists(Install.Game(target))) return Fail("The PokiNative game executable was not found. Run setup first.");
        try
        {
            // Process.Start can return null, which is turned into an exception here so the catch
            // reports it; the game's exit code becomes this process's exit code.
            using var game = Process.Start(Install.StartInfo(target, UserState.Load().DeckControls))
                ?? throw new InvalidOperationException("Linux could not start the PokiNative game executable.");
            game.WaitForExit();
            return game.ExitCode;
        }
        catch (Exception exception)
        {
            return Fail("Could not start PokiNative: " + exception.Message);
        }
    }
}
