/*
 * Lays out the installation folder and does the work on it: paths under build and toolchain,
 * unpacking the bundled payload, running the Python build tool, writing game settings through Ini,
 * starting the game, and moving saves in and out as ZIP files. Build is the main path: it unpacks
 * the payload through Unpack, whose entries all pass Inside first, then runs setup_build.py
 * through Run, and only after a successful run writes the revision file, the prepared marker and a
 * timing line. Every path helper derives its result from the installation root alone, so callers
 * pass the same root to each method. PinLauncher and RegisterLauncher copy the running AppImage
 * beside the game and write a desktop entry that points at that copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using ValteRenLauncher;

namespace JalveTix;

/// <summary>
/// The installation folder: its layout, the build that fills it, the game's start and settings,
/// saves and the launcher copy kept beside the game.
/// </summary>
internal static class Install
{
    /// <summary>
    /// Owner may read, write and run; group and others may read and run (0755). PinLauncher gives
    /// this mode to the copied AppImage.
    /// </summary>
    private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite |
        UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    /// <summary>
    /// Game is the executable that StartInfo starts, and its file name is the process name
    /// GameRunning looks for.
    /// </summary>
    public static string Game(string root) => Path.Combine(root, "build", "game", "valteren");
    public static string Profile(string root) => Path.Combine(root, "build", "profile");
    public static string Python(string root) => Path.Combine(root, "toolchain", "python", "bin", "python3");
    /// <summary>
    /// Build writes the game revision here after a successful run, and BuiltWith reads it back.
    /// </summary>
    public static string BuildRevisionFile(string root) => Path.Combine(root, "build", "source_revision.txt");
    /// <summary>
    /// MarkPrepared writes the same revision into this marker.
    /// </summary>
    public static string PreparedMarker(string root) => Path.Combine(root, "build", "prepared");

    /// <summary>
    /// The folder is named by the 16 bytes of account.uid in reverse order, as lowercase hex. A
    /// missing account.uid (the game has not run yet) gives an IOException.
    /// </summary>
    public static string SaveDirectory(string root)
    {
        // Only the first 16 bytes count, and a shorter file gives a shorter name. For example,
        // bytes 01 02 … 10 reversed give 100f0e0d0c0b0a090807060504030201.
        byte[] account = File.ReadAllBytes(Path.Combine(Profile(root), "account.uid"));
        return Path.Combine(Profile(root), "save", Convert.ToHexStringLower(account.Take(16).Reverse().ToArray()));
    }

    /// <summary>
    /// Only a .nup base alone can be read without prod.keys.
    /// </summary>
    public static bool KeysNeeded(string basePath, string dlc, string firmware) =>
        !Path.GetExtension(basePath).Equals(".nup", StringComparison.OrdinalIgnoreCase) ||
        dlc.Length > 0 || firmware.Length > 0;

    /// <summary>
    /// A folder counts, and so does a file whose extension is .zip in any case; &amp;&amp; binds
    /// tighter than ||, so any other existing file gives false.
    /// </summary>
    public static bool FirmwareFound(string firmware) =>
        Directory.Exists(firmware) ||
        File.Exists(firmware) && Path.GetExtension(firmware).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches by process name only, so a valteren process started from any folder counts.
    /// </summary>
    public static bool GameRunning => Process.GetProcessesByName("valteren").Length > 0;

    /// <summary>
    /// A folder that never finished a build gives an empty string, which never equals a real
    /// revision.
    /// </summary>
    public static string BuiltWith(string root) =>
        File.Exists(BuildRevisionFile(root)) ? File.ReadAllText(BuildRevisionFile(root)).Trim() : "";

    /// <summary>
    /// Runs from the root with the update's exefs, the romfs and the profile folder; ArgumentList
    /// passes each path as a single argument even when it holds spaces.
    /// </summary>
    public static ProcessStartInfo StartInfo(string root, bool deckControls = false)
    {
        var info = new ProcessStartInfo(Game(root)) { WorkingDirectory = root, UseShellExecute = false };
        foreach (var argument in new[] { "--exefs", Path.Combine(root, "game", "extracted", "update", "exefs"),
                     "--romfs", Path.Combine(root, "game", "romfs"), "--profile", Profile(root) })
            info.ArgumentList.Add(argument);
        // Only the child's environment gets the variable; without deckControls it is not set at
        // all.
        if (deckControls)
            info.Environment["VALTEREN_DECK_CONTROLS"] = "1";
        return info;
    }

    /// <summary>
    /// Hands a folder or web address to the desktop's default program.
    /// </summary>
    public static void Open(string? target)
    {
        if (string.IsNullOrEmpty(target))
            return;
        // No shell is involved and the target is one argument, so spaces or shell characters need
        // no quoting. The launcher does not wait; Dispose only frees the handle.
        var info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        info.ArgumentList.Add(target);
        Process.Start(info)?.Dispose();
    }

    /// <summary>
    /// The same line goes to report and is appended to launcher-linux.log in the root, so the log
    /// grows across runs. Example: phase build, 1234 ms, completed gives TIMING phase=build
    /// duration_ms=1234 outcome=completed.
    /// </summary>
    public static void WriteTiming(string root, string phase, long milliseconds, string outcome, Action<string> report)
    {
        string line = $"TIMING phase={phase} duration_ms={milliseconds} outcome={outcome}";
        report(line);
        File.AppendAllText(Path.Combine(root, "launcher-linux.log"), line + Environment.NewLine);
    }

    public static void MarkPrepared(string root)
    {
        // Creates the build folder first, so the marker can be written even before any build
        // output exists.
        Directory.CreateDirectory(Path.GetDirectoryName(PreparedMarker(root))!);
        File.WriteAllText(PreparedMarker(root), Program.GameBuildRevision);
    }

    /// <summary>
    /// Removes what only a build needs. The game, its data, settings, saves, caches and the
    /// launcher stay.
    /// </summary>
    public static void CleanupBuildFiles(string root)
    {
        // The full path is checked, so a relative root cannot slip past the tests below.
        root = Path.GetFullPath(root);
        // A filesystem root or a folder holding .git is refused before anything is deleted.
        if (Path.GetPathRoot(root) == root || Directory.Exists(Path.Combine(root, ".git")))
            throw new IOException("Refusing to clean " + root + ": it is not a PokiNative installation folder.");
        // Each listed folder is deleted with all it holds; an absent one is skipped, so a second
        // run finds nothing left to do.
        foreach (var folder in new[] { "generated", Path.Combine("build", "lift"), Path.Combine("build", "game", "obj"),
                     "toolchain", "tools", "recomp", "runtime" })
            if (Directory.Exists(Path.Combine(root, folder)))
                Directory.Delete(Path.Combine(root, folder), true);
        // Only build.ninja goes from build/game; the built game and valteren.ini stay.
        if (File.Exists(Path.Combine(root, "build", "game", "build.ninja")))
            File.Delete(Path.Combine(root, "build", "game", "build.ninja"));
    }

    /// <summary>
    /// Resolves an archive entry against folder and returns the full path only if it stays inside.
    /// The separator is appended before the prefix test, so a sibling such as /a/save2 does not
    /// pass for /a/save. Example: folder /a/save with entry ../../x resolves to /x, which does not
    /// start with /a/save/, so it throws.
    /// </summary>
    private static string Inside(string folder, string entry)
    {
        string path = Path.GetFullPath(Path.Combine(folder, entry));
        return path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? path
            : throw new InvalidDataException("The archive entry " + entry + " would leave " + folder + ".");
    }

    private static bool Unchanged(ZipArchiveEntry entry, string path)
    {
        // A missing file or a different length means changed, without reading either stream.
        if (!File.Exists(path) || new FileInfo(path).Length != entry.Length)
            return false;
        using Stream packed = entry.Open(), present = File.OpenRead(path);
        // Blocks of 80 KiB; ReadAtLeast with false fills the block unless its stream ends, so both
        // reads line up block by block, and a short read from the file means changed.
        byte[] first = new byte[81920], second = new byte[81920];
        int count;
        while ((count = packed.ReadAtLeast(first, first.Length, false)) > 0)
            if (present.ReadAtLeast(second, count, false) != count || !first.AsSpan(0, count).SequenceEqual(second.AsSpan(0, count)))
                return false;
        return true;
    }

    /// <summary>
    /// Unchanged files keep their dates, so an incremental build can skip them. Runtime C files
    /// that the archive no longer holds are deleted.
    /// </summary>
    public static void Unpack(string zip, string root, CancellationToken token)
    {
        // A full root lets Inside compare full paths.
        root = Path.GetFullPath(root);
        using var archive = ZipFile.OpenRead(zip);
        // ToList runs Inside on every entry before anything is written, so one entry leading out
        // of root stops the unpack with nothing written.
        var targets = archive.Entries.Select(entry => (Entry: entry, Path: Inside(root, entry.FullName))).ToList();
        foreach (var (entry, path) in targets)
        {
            // Cancellation is checked between entries; files already written stay.
            token.ThrowIfCancellationRequested();
            // A name ending in / is a folder entry in ZIP naming.
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            // Parent folders are created here because an archive need not hold separate folder
            // entries.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!Unchanged(entry, path))
                entry.ExtractToFile(path, true);
            // The upper 16 bits of ExternalAttributes carry the Unix mode of archives made on
            // Unix, and the mask keeps the nine permission bits. Example: 0x81ED0000 >> 16 is
            // 0x81ED, masked to 0x1ED (0755). Archives without Unix attributes give 0, and the
            // mode is left as it is. The mode is also applied to unchanged files.
            var mode = (UnixFileMode)(entry.ExternalAttributes >> 16 & 0x1FF);
            if (mode != 0)
                File.SetUnixFileMode(path, mode);
        }
        // Only .c files under runtime are pruned: a file whose path relative to root, written with
        // forward slashes, matches no entry name exactly is deleted.
        string runtime = Path.Combine(root, "runtime");
        if (Directory.Exists(runtime))
            foreach (var source in Directory.GetFiles(runtime, "*.c", SearchOption.AllDirectories))
                if (archive.GetEntry(Path.GetRelativePath(root, source).Replace('\\', '/')) == null)
                    File.Delete(source);
    }

    /// <summary>
    /// Runs a program without a shell and hands on each line it prints. Cancelling kills the whole
    /// process tree; a non-zero exit throws with the exit code and the last line.
    /// </summary>
    public static async Task Run(string exe, IEnumerable<string> args, string workingDirectory, Action<string> onLine,
        CancellationToken token = default)
    {
        // Both output streams are redirected so every line the program prints can be handed on.
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = new Process { StartInfo = info };
        // Output and error lines arrive on separate threads; gate makes onLine run one call at a
        // time and keeps last the latest line from either stream, which the failure message
        // quotes.
        var gate = new object();
        string last = "";
        void Line(string? line)
        {
            // A null line only marks the end of a stream and is not passed on.
            if (line == null)
                return;
            lock (gate)
            {
                last = line;
                onLine(line);
            }
        }
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);
        process.Start();
        // Reading starts right after Start, so neither redirected pipe goes unread while the
        // program runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // With a token, WaitForExitAsync throws OperationCanceledException on cancel but
            // leaves the child running; the catch kills it and all its descendants, then rethrows
            // so the caller sees the cancellation.
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw;
        }
        // Example: a program that prints last words and exits with 3 gives "sh failed with exit
        // code 3: last words".
        if (process.ExitCode != 0)
            throw new IOException($"{Path.GetFileName(exe)} failed with exit code {process.ExitCode}: {last}");
    }

    /// <summary>
    /// Unpacks the bundled payload into the installation folder and runs its build tool. Each line
    /// the tool prints goes to report; STEP and PERCENT lines also drive progress.
    /// </summary>
    public static async Task Build(UserState state, Action<string> report, CancellationToken token,
        Action<double, string>? progress = null)
    {
        var watch = Stopwatch.StartNew();
        // The target is made absolute and created, and the payload is unpacked into it on every
        // build; Unpack leaves unchanged files alone.
        string root = Path.GetFullPath(state.Target);
        Directory.CreateDirectory(root);
        Unpack(BundledFiles.Payload(), root, token);
        // The tool path is relative to root, which Run uses as working folder; the user's files
        // are made absolute so they still resolve from there.
        List<string> args = [Path.Combine("tools", "setup_build.py"), "--base", Path.GetFullPath(state.Base)];
        // An empty value means that input was not given, and its option is left out. Example: with
        // only Update set, the tool gets --base <base> --update <update>.
        foreach (var (option, value) in new[]
                 {
                     ("--update", state.Update), ("--keys", state.Keys), ("--dlc", state.Dlc), ("--firmware", state.Firmware)
                 })
            if (value.Length > 0)
                args.AddRange([option, Path.GetFullPath(value)]);
        // fraction and step keep the last values, so a STEP line reports with the current fraction
        // and a PERCENT line with the current step. Example: PERCENT 42.5 sets fraction to 0.425.
        double fraction = 0;
        string step = "";
        // Only the first WRONG-INPUT line is kept: the second word names the input and the rest of
        // the line is the reason. Example: "WRONG-INPUT keys no key found" gives input keys and
        // reason "no key found".
        InputProblemException? problem = null;
        try
        {
            // Each line is handled under Run's lock, so two lines never change fraction, step or
            // problem at the same time.
            await Run(Python(root), args, root, line =>
            {
                report(line);
                if (line.StartsWith("WRONG-INPUT ") && line.Split(' ', 3) is [_, var input, var reason])
                    problem ??= new InputProblemException(input, reason);
                else if (line.StartsWith("STEP "))
                    progress?.Invoke(fraction, step = line[5..]);
                else if (line.StartsWith("PERCENT ") &&
                         double.TryParse(line[8..], NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                    progress?.Invoke(fraction = percent / 100, step);
            }, token);
        }
        catch (IOException) when (problem != null)
        {
        }
        // When the tool named a wrong input, its failing exit is swallowed above and the input
        // problem is thrown here instead, even if the tool exited with 0. Any other IOException
        // from Run passes through unchanged.
        if (problem != null)
            throw problem;
        // These three writes happen only after a successful run, so a failed or cancelled build
        // leaves the revision file as it was.
        File.WriteAllText(BuildRevisionFile(root), Program.GameBuildRevision);
        MarkPrepared(root);
        WriteTiming(root, "build", watch.ElapsedMilliseconds, "completed", report);
    }

    /// <summary>
    /// Writes the Settings page's values into valteren.ini. A value equal to what the page shows
    /// for a missing key is removed instead; comments and keys the page does not own stay.
    /// </summary>
    public static void SaveSettings(string root, string? fps, string? size, bool handheld, string? upscaler,
        string? present, string? overlay, bool fullscreen, string? shadow, string? population, bool noExclusives,
        bool noTradeEvo, string? stutter, int sharpness, string? gpu, bool safeSubmit, bool fsr2, bool fsr2Window,
        string? peopleDetail, string? pokemonDetail, string? peopleShown, string? ao, string? indirectLight,
        bool keepHotMemory, string? renderScale, string? runAhead, bool replayAsync)
    {
        // Ini reads the existing file, so lines the page does not own are written back as they
        // were.
        var ini = new Ini(Path.Combine(root, "build", "game", "valteren.ini"));
        string svhost = Path.Combine(root, "build", "svhost_supported.txt");
        // While the game supports it, output_res is always written, so a profile value cannot win.
        bool pinOutput = File.Exists(svhost) && File.ReadAllText(svhost).Trim() == "1";
        // A value equal to its fallback, or a null value, removes the key, so the file holds only
        // values that differ from the page's defaults. Set first looks for the key in any section
        // and changes it there. Example: fps "60" removes fps_limit, fps "30" writes fps_limit =
        // 30.
        void Put(string section, string key, string? value, string fallback) =>
            ini.Set(section, key, value == fallback ? null : value);
        static string Flag(bool on) => on ? "1" : "0";
        Put("display", "fps_limit", fps, "60");
        Put("display", "window_size", size, "1280x800");
        Put("display", "fullscreen", Flag(fullscreen), "0");
        // operation_mode is written only for handheld and removed otherwise.
        ini.Set("display", "operation_mode", handheld ? "handheld" : null);
        // With pinOutput the fallback is empty, so every non-empty render scale, 1920x1080
        // included, is written, and only an empty one is removed.
        Put("display", "output_res", renderScale, pinOutput ? "" : "1920x1080");
        ini.Set("display", "svhost_test", pinOutput ? "1" : null);
        Put("display", "upscaler", upscaler, "fsr");
        // Invariant culture keeps the number free of locale digits; 80 is removed as the fallback.
        Put("display", "sharpness", sharpness.ToString(CultureInfo.InvariantCulture), "80");
        Put("display", "fsr2", Flag(fsr2), "0");
        ini.Set("display", "fsr2_out", fsr2Window ? "window" : null);
        Put("display", "vk_present", present, "mailbox");
        Put("display", "perf_overlay", overlay, "off");
        Put("graphics", "gpu_name", gpu, "");
        Put("graphics", "shadow_res", shadow, "0");
        Put("graphics", "ao", ao, "0");
        Put("graphics", "indirect_light", indirectLight, "0");
        Put("world", "population", population, "switch");
        Put("world", "people_shown", peopleShown, "12");
        Put("world", "people_detail", peopleDetail, "1");
        Put("world", "pokemon_detail", pokemonDetail, "1");
        Put("world", "no_exclusives", Flag(noExclusives), "0");
        Put("world", "no_trade_evo", Flag(noTradeEvo), "0");
        // "aggressive" is what the page shows when neither key is set.
        ini.Set("performance", "core_lazy", stutter is "standard" or "off" ? "0" : null);
        // "off" also sets acquire_ahead to 0, while "standard" removes it. Example: "standard"
        // gives core_lazy = 0 and no acquire_ahead.
        ini.Set("performance", "acquire_ahead", stutter == "off" ? "0" : null);
        Put("performance", "run_ahead", runAhead, "0");
        Put("performance", "replay_async", Flag(replayAsync), "0");
        // submit_defer is written as 0 only with safeSubmit and removed otherwise.
        ini.Set("performance", "submit_defer", safeSubmit ? "0" : null);
        // hot_cool is always written: 0 keeps hot memory and 300 is written otherwise, so it is
        // never removed.
        ini.Set("performance", "hot_cool", keepHotMemory ? "0" : "300");
        // Save creates build/game when it is missing and rewrites the whole file.
        ini.Save();
    }

    /// <summary>
    /// Copies the running AppImage into the folder unless the copy there is newer, then registers
    /// it with the desktop. Outside an AppImage there is nothing to copy and null is returned.
    /// </summary>
    public static string? PinLauncher(string directory, byte[] icon)
    {
        // The AppImage runtime sets APPIMAGE to the path of the running image; it is unset outside
        // one.
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (string.IsNullOrWhiteSpace(appImage))
            return null;
        Directory.CreateDirectory(directory);
        // Full path, so the comparison with the running image's full path below is exact.
        string copy = Path.GetFullPath(Path.Combine(directory, "ValteRen-Linux-Launcher.AppImage"));
        string marker = Path.Combine(directory, ".valteren-linux-launcher-version");
        // True only when the marker exists, parses as a Version and is above this launcher's
        // revision; a missing or unparsable marker counts as not newer. Version.Parse runs only
        // once the marker has parsed.
        bool newerPinned = File.Exists(marker) && Version.TryParse(File.ReadAllText(marker).Trim(), out var pinned) &&
                           pinned > Version.Parse(Program.BuildRevision);
        // Nothing is copied when the running image already is the copy.
        if (!newerPinned && Path.GetFullPath(appImage) != copy)
        {
            File.Copy(appImage, copy, true);
            File.SetUnixFileMode(copy, Executable);
            // The marker is written only after the copy, so it names the revision of the file now
            // in the folder.
            File.WriteAllText(marker, Program.BuildRevision);
        }
        // Registration runs even when nothing was copied, so the icon and desktop entry are
        // rewritten every time.
        RegisterLauncher(directory, icon);
        return copy;
    }

    public static void RegisterLauncher(string root, byte[] icon)
    {
        // XDG_DATA_HOME, falling back to ~/.local/share as the XDG base directory convention sets
        // out.
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")
                      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string iconFile = Path.Combine(data, "icons", "ValteRen-Linux-Launcher.png");
        string entry = Path.Combine(data, "applications", "ValteRen-Linux-Launcher.desktop");
        Directory.CreateDirectory(Path.GetDirectoryName(iconFile)!);
        Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
        File.WriteAllBytes(iconFile, icon);
        string launcher = Path.Combine(Path.GetFullPath(root), "ValteRen-Linux-Launcher.AppImage");
        // Inside a quoted Exec value the desktop entry format needs backslash, double quote,
        // dollar and backtick escaped with a backslash. Example: a root of /home/a b gives
        // Exec="/home/a b/ValteRen-Linux-Launcher.AppImage".
        File.WriteAllText(entry, "[Desktop Entry]\nType=Application\nName=PokiNative Launcher\n" +
                                 $"Exec=\"{launcher.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`")}\"\n" +
                                 $"Icon={iconFile}\nTerminal=false\nCategories=Game;\n");
    }

    public static void ExportSave(string root, string zip)
    {
        // The save folder comes from account.uid, which must exist.
        string save = SaveDirectory(root);
        // An existing ZIP is replaced; File.Delete does nothing when the file does not exist.
        File.Delete(zip);
        // The archive holds the save folder's contents without the folder itself.
        ZipFile.CreateFromDirectory(save, zip);
    }

    /// <summary>
    /// The current save moves to save-backup/&lt;time stamp&gt; before the ZIP is extracted.
    /// </summary>
    public static void ImportSave(string root, string zip)
    {
        string save = SaveDirectory(root);
        using var archive = ZipFile.OpenRead(zip);
        // Every entry is checked before anything moves, so an archive with a bad entry leaves the
        // current save in place.
        foreach (var entry in archive.Entries)
            Inside(save, entry.FullName);
        if (Directory.Exists(save))
        {
            // Local time to the millisecond keeps backups made in quick succession apart.
            string backup = Path.Combine(Profile(root), "save-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            Directory.Move(save, backup);
        }
        // Extraction recreates the save folder that was moved away.
        archive.ExtractToDirectory(save);
    }
}
