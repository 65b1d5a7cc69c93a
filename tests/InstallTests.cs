/*
 * Tests Install's process runner, its save import and its settings writer, each in its own
 * temporary folder.
 */
using System.IO.Compression;
using ValteRenLauncher;
using Xunit;
using static JalveTix.Tests.TestApp;

namespace JalveTix.Tests;

public class InstallTests
{
    [Fact]
    public async Task RunNamesTheFailureAndStopsOnCancel()
    {
        // sh prints two lines to standard error and exits with 3; the message must carry the code
        // and end with the last line.
        var error = await Assert.ThrowsAsync<IOException>(() =>
            Install.Run("sh", ["-c", "echo first >&2; echo last words >&2; exit 3"], Temp(), _ => { }));
        Assert.Contains("exit code 3", error.Message);
        Assert.EndsWith("last words", error.Message);
        // sleep is cancelled after 300 ms, so Run has to kill it and rethrow the cancellation.
        using var cancel = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Install.Run("sleep", ["30"], Temp(), _ => { }, cancel.Token));
    }

    [Fact]
    public void ImportRefusesASaveThatLeavesTheSaveFolder()
    {
        string root = Temp();
        Directory.CreateDirectory(Install.Profile(root));
        // An account.uid of 16 bytes lets SaveDirectory name the save folder.
        File.WriteAllBytes(Path.Combine(Install.Profile(root), "account.uid"), new byte[16]);
        Directory.CreateDirectory(Install.SaveDirectory(root));
        File.WriteAllText(Path.Combine(Install.SaveDirectory(root), "main"), "current");
        string zip = Path.Combine(root, "bad.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("../../account.uid");
        Assert.Throws<InvalidDataException>(() => Install.ImportSave(root, zip));
        // The refusal comes before the backup move, so the current save is still there.
        Assert.Equal("current", File.ReadAllText(Path.Combine(Install.SaveDirectory(root), "main")));
    }

    [Fact]
    public void SavedSettingsKeepEachKeyOnceAndStandardStutterOnlyItsOwnKeys()
    {
        string root = Temp();
        string file = Path.Combine(root, "build", "game", "valteren.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A key outside the section that SaveSettings names is changed where it stands.
        File.WriteAllText(file, "fps_limit = 45\n[display]\n");
        // Stutter "standard", FSR2 with window output and render scale 1920x1080; with no svhost
        // file, 1920x1080 is the fallback and is removed.
        Install.SaveSettings(root, "30", "1280x800", false, "fsr", "mailbox", "off", false, "0", "switch", false,
            false, "standard", 80, "", false, true, true, "1", "1", "12", "0", "0", false, "1920x1080", "0", false);
        var ini = new Ini(file);
        Assert.Single(File.ReadAllLines(file), line => line.StartsWith("fps_limit"));
        Assert.Equal(("30", "0", null), (ini.Get("fps_limit"), ini.Get("core_lazy"), ini.Get("acquire_ahead")));
        Assert.Equal(("1", "window"), (ini.Get("fsr2"), ini.Get("fsr2_out")));
        Assert.Equal((null, null, null), (ini.Get("window_size"), ini.Get("output_res"), ini.Get("svhost_test")));
    }
}
