using Avalonia.Headless.XUnit;
using Xunit;
using static JalveTix.Tests.TestApp;

namespace JalveTix.Tests;

public class BuildTests
{
    /// <summary>
    /// Console output and error are captured while Main runs. Even when Main throws, both are
    /// restored and APPDIR is cleared, so later tests see the normal console and no AppDir.
    /// </summary>
    private static (int Code, string Out, string Error) Launcher(params string[] args)
    {
        UseAppDir();
        var (output, error) = (new StringWriter(), new StringWriter());
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
            Environment.SetEnvironmentVariable("APPDIR", null);
        }
    }

    /// <summary>
    /// Built at most once per test run; every test reading Prepared.Value shares the same target.
    /// </summary>
    private static readonly Lazy<(string Target, int Code, string Out)> Prepared = new(() =>
    {
        var (game, update, keys) = UserFiles();
        string target = Temp();
        var (code, output, _) = Launcher("--prepare", "--target", target, "--game", game, "--update", update, "--keys", keys);
        return (target, code, output);
    });

    [Fact]
    public void PrepareBuildsTheGameFromTheUsersFiles()
    {
        var (target, code, output) = Prepared.Value;
        Assert.Equal(0, code);
        // A progress line printing 1.00 means the build reported all of its progress.
        Assert.Contains("progress 1.00 ", output);
        Assert.True(File.Exists(Install.Game(target)));
        Assert.Equal(Program.GameBuildRevision, Install.BuiltWith(target));
        Assert.True(File.Exists(Install.PreparedMarker(target)));
    }

    [Fact]
    public void PrepareNamesKeysThatHoldNoKeys()
    {
        var (game, update, keys) = UserFiles();
        // A keys file holding only a comment line; Main must exit with 1 and print a single error
        // line naming keys as the wrong input.
        File.WriteAllText(keys, "# no keys here\n");
        var (code, _, error) = Launcher("--prepare", "--target", Temp(), "--game", game, "--update", update, "--keys", keys);
        Assert.Equal(1, code);
        Assert.StartsWith("wrong-input keys ", error);
        Assert.Single(error.Trim().Split('\n'));
    }

    [Fact]
    public void PlayStartsTheGameThatKeepsASave()
    {
        string target = Prepared.Value.Target;
        Assert.Equal(0, Launcher("--play", "--target", target).Code);
        Assert.True(File.Exists(Path.Combine(Install.SaveDirectory(target), "main")));
    }

    [Fact]
    public async Task PackedNupBuildsWithoutUpdateOrKeys()
    {
        string root = Prepared.Value.Target;
        var (game, update, keys) = UserFiles();
        string dlc = Path.Combine(Path.GetDirectoryName(game)!, "dlc.nsp");
        string output = Path.Combine(Path.GetDirectoryName(game)!, "packed game.nup");
        // A text file stands in for the DLC; packing must write three titles: base, update and
        // DLC.
        File.WriteAllText(dlc, "synthetic DLC");
        Assert.Null(NupPacking.Validate(root, game, update, dlc, keys, output));
        var stages = new List<string?>();
        await Install.Run(Install.Python(root), NupPacking.Arguments(output, game, update, dlc, keys, true), root,
            line => stages.Add(NupPacking.Stage(line)));
        Assert.Contains("Writing 3 NUP titles...", stages);

        string target = Temp();
        // Only the packed .nup is passed, with no update or keys, and the DLC must appear in the
        // built game folder.
        Assert.Equal(0, Launcher("--prepare", "--target", target, "--game", output).Code);
        Assert.True(File.Exists(Path.Combine(target, "game", "dlc", "1", "content.bin")));
    }

    [AvaloniaFact]
    public void SetupInstallsAndLogsShowTheCompletion()
    {
        var (game, update, keys) = UserFiles();
        // A subfolder that does not exist yet, so the install has to create it.
        string target = Path.Combine(Temp(), "PokiNative");
        new UserState { Target = target, Base = game, Update = update, Keys = keys }.Save();
        UseAppDir();
        try
        {
            var window = new MainWindow(smoke: false);
            window.Show();
            Click(Button(window, "Setup"));
            Click(Button(window, "Install / update / repair"));
            WaitFor(() => Shows(window, "Installation complete"));
            Assert.True(File.Exists(Install.Game(target)));
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPDIR", null);
        }
    }

    [AvaloniaFact]
    public void HomePlayStartsTheInstalledGame()
    {
        new UserState { Target = Prepared.Value.Target }.Save();
        var window = new MainWindow(smoke: false);
        window.Show();
        Click(Button(window, "▶  Play"));
        // Play must wait for the game and report its exit code 0.
        WaitFor(() => Shows(window, "PokiNative exited (code 0)."));
        window.Close();
    }
}
