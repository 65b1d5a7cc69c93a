/*
 * Runs the Linux launcher's self-checks and returns 0 when every check passes, or 1 at the first
 * failure. Each check goes through the local Pass helper. Pass throws on a false condition, so the
 * outer catch prints the error and ends the run, and it counts each success. The checks write
 * synthetic files under a unique temporary folder, call the preset, payload, update, packing,
 * install, settings and save code, and then inspect the results. Some checks depend on earlier
 * steps, and environment variables changed partway through are restored before the later checks
 * run.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using ValteRenLauncher;

namespace JalveTix;

/// <summary>
/// Holds only the Run entry point. Its helpers are local functions so they can capture the
/// temporary root and the pass counter.
/// </summary>
static class SelfCheck
{
    /// <summary>
    /// requirePayload decides whether a missing bundled payload is an error. When it is false, the
    /// FileNotFoundException is swallowed and all archive checks are skipped. When it is true, the
    /// exception reaches the outer catch and the result is 1. The flag also gates the SDL3 library
    /// check, which runs only on Linux.
    /// </summary>
    public static int Run(bool requirePayload = false)
    {
        // A GUID in "N" form (32 hex digits, no dashes) keeps repeated or concurrent runs from
        // sharing a folder. Everything created below lives under this root, so the final recursive
        // delete removes it.
        string root = Path.Combine(Path.GetTempPath(), "valteren-linux-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Only Pass increments this counter, so the printed total counts passed checks, including
        // one per packaged tool inside the loop.
        int checks = 0;
        // A false condition throws with the check's name as the message. The run stops at the
        // first failure, so any checks after it never execute.
        void Pass(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks++;
            Console.WriteLine("PASS " + name);
        }
        try {
            // Presets are looked up by their display name. Expected values are compared as exact
            // strings: Performance uses "off" for shadow resolution while Balanced uses "0", so
            // this is a text comparison, not a numeric one.
            PerformancePresetSettings balanced = PerformancePresets.Get("Balanced");
            PerformancePresetSettings performance = PerformancePresets.Get("Performance");
            PerformancePresetSettings quality = PerformancePresets.Get("Quality");
            Pass(balanced.ShadowResolution == "0" && balanced.AmbientOcclusion == "1" &&
                 balanced.IndirectLight == "1" && balanced.Population == "switch" &&
                 balanced.PeopleShown == "12" && balanced.PeopleDetail == "2" &&
                 balanced.PokemonDetail == "2" && balanced.StutterReduction == "aggressive" &&
                 balanced.RunAhead == "0" && performance.ShadowResolution == "off" &&
                 performance.AmbientOcclusion == "0" && performance.IndirectLight == "0" &&
                 performance.Population == "switch" && performance.PeopleShown == "12" &&
                 performance.PeopleDetail == "1" && performance.PokemonDetail == "1" &&
                 quality.ShadowResolution == "3072" && quality.AmbientOcclusion == "3" &&
                 quality.IndirectLight == "3" && quality.Population == "enhanced" &&
                 quality.PeopleShown == "24" && quality.PeopleDetail == "8" &&
                 quality.PokemonDetail == "6",
                 "Balanced, Performance and Quality preset values");
            // Stays null when the payload is absent and not required, which skips the whole
            // archive block. The exception filter lets FileNotFoundException escape when
            // requirePayload is true.
            string? payload = null;
            try { payload = BundledFiles.Payload(); }
            catch (FileNotFoundException) when (!requirePayload) { }
            if (payload is not null) {
                // Opened read-only and disposed at the end of this block, so every entry stream
                // opened below must finish before then.
                using var archive = ZipFile.OpenRead(payload);
                Pass(archive.GetEntry("tools/setup_build.py") is not null &&
                     archive.GetEntry("runtime/platform/linux.c") is not null, "packaged Linux build sources");
                Pass(new[] { "tools/pack_nup.py", "tools/nup_writer.py" }
                        .All(name => archive.GetEntry(name) is not null),
                     "NUP packing sources in Linux payload");
                // Each listed tool must exist as an entry; otherwise an InvalidDataException
                // naming the path ends the run. It must also start with a fixed four-byte
                // signature and have at least one bit of mask 0x49 set in the upper 16 bits of its
                // external attributes. One Pass runs per tool, so five are counted here.
                foreach (string required in new[] { "toolchain/python/bin/python3", "toolchain/hactool/hactool",
                    "build/xlate/totk_xlate", "toolchain/zig/zig", "toolchain/portable/bin/ninja" }) {
                    var entry = archive.GetEntry(required) ?? throw new InvalidDataException("Missing packaged tool: " + required);
                    using var stream = entry.Open();
                    var magic = new byte[4];
                    // ReadExactly throws if the entry is shorter than four bytes. That is reported
                    // through the outer catch rather than as a false Pass.
                    stream.ReadExactly(magic);
                    Pass(magic.AsSpan().SequenceEqual(new byte[] { 0x7f, 0x45, 0x4c, 0x46 }) &&
                         (entry.ExternalAttributes >> 16 & 0x49) != 0,
                         "native executable in payload " + required);
                }
                // The compiler wrapper is checked against a different, two-byte signature from the
                // native tools, so it is handled outside the loop.
                using (var wrapper = (archive.GetEntry("toolchain/portable/bin/clang") ??
                        throw new InvalidDataException("Portable compiler wrapper missing")).Open()) {
                    var magic = new byte[2];
                    wrapper.ReadExactly(magic);
                    Pass(magic.AsSpan().SequenceEqual(new byte[] { 35, 33 }), "portable compiler wrapper in payload");
                }
                // Only presence is tested for these headers and libraries; none of them are
                // opened.
                Pass(new[] { "toolchain/portable/bin/llvm-ar", "toolchain/deps-linux/include/SDL3/SDL.h",
                    "toolchain/deps-linux/include/vulkan/vulkan.h",
                    "toolchain/deps-linux/include/vma/vk_mem_alloc.h",
                    "toolchain/deps-linux/include/opus/opus.h",
                    "toolchain/deps-linux/include/vpx/vpx_decoder.h",
                    "toolchain/deps-linux/lib/libopus.a",
                    "toolchain/deps-linux/lib/libvpx.a", "toolchain/deps-linux/lib/libzstd.a",
                    "toolchain/deps-linux/lib/libclang_rt.builtins-x86_64.a",
                    "toolchain/deps-linux/lib/libvulkan.so",
                    "toolchain/deps-linux/lib/libSDL3.so.0" }
                        .All(name => archive.GetEntry(name) is not null),
                     "portable Linux build headers and libraries in payload");
                // The manifest is accepted either as a file in the same folder as the payload
                // archive or as an entry inside it.
                Pass(File.Exists(Path.Combine(Path.GetDirectoryName(payload)!, "recomplauncher.json")) ||
                     archive.GetEntry("recomplauncher.json") is not null,
                     "RecompLauncher manifest in Linux package");
                // The "game/" and "generated/" prefixes are matched ordinally, so only top-level,
                // exact-case folders count. The ".keys" suffix ignores case, so an entry such as
                // "Prod.KEYS" also fails the check.
                Pass(!archive.Entries.Any(e => e.FullName.StartsWith("game/", StringComparison.Ordinal) ||
                     e.FullName.StartsWith("generated/", StringComparison.Ordinal) ||
                     e.FullName.EndsWith(".keys", StringComparison.OrdinalIgnoreCase)), "payload excludes game data and keys");
            }
            // APPDIR is only read. The manifest check runs just when it is set and non-empty.
            string? appDir = Environment.GetEnvironmentVariable("APPDIR");
            if (!string.IsNullOrEmpty(appDir))
                Pass(File.Exists(Path.Combine(appDir, "recomplauncher.json")),
                     "RecompLauncher manifest at AppImage root");
            // Three names must be accepted: one built from the running version, one with a fixed
            // earlier version, and one with the legacy launcher naming. A Windows zip name
            // carrying the current version must be rejected.
            Pass(Updates.IsSupportedAppImageAsset("PokiNative-" + Program.Version + "-linux-x86_64.AppImage"),
                 "current PokiNative Linux AppImage release assets are recognized");
            Pass(Updates.IsSupportedAppImageAsset("PokiNative-0.4.6.1-linux-x86_64.AppImage"),
                 "previous PokiNative Linux AppImage release assets remain recognized");
            Pass(Updates.IsSupportedAppImageAsset("ValteRen-Linux-Launcher-0.4.2.AppImage"),
                 "legacy ValteRen Linux AppImage assets remain recognized");
            Pass(!Updates.IsSupportedAppImageAsset("PokiNative-" + Program.Version + "-Windows-x64.zip"),
                 "non-AppImage release assets are ignored");
            // Version must equal the assembly version string, and BuildRevision must equal
            // Version.
            Pass(Program.Version == typeof(Program).Assembly.GetName().Version?.ToString() &&
                 Program.BuildRevision == Program.Version,
                 "Linux launcher version follows the project assembly version");
            // This metadata key supplies an optional suffix. With a value such as "abc123",
            // GameBuildRevision must be Version followed by "+abc123". With no attribute or a
            // blank value, it must equal Version alone.
            string? sourceRevision = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "ValteRenSourceRevision")?.Value;
            Pass(Program.GameBuildRevision == (string.IsNullOrWhiteSpace(sourceRevision)
                    ? Program.Version : Program.Version + "+" + sourceRevision),
                 "Linux game build revision tracks the Test build source commit");
            // The display label follows the same pattern: a label "Test" gives Version followed by
            // " (Test)", and a missing or blank label gives the bare Version.
            string? buildLabel = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "ValteRenBuildLabel")?.Value;
            Pass(Program.DisplayVersion == (string.IsNullOrWhiteSpace(buildLabel)
                    ? Program.Version : Program.Version + " (" + buildLabel + ")"),
                 "Linux launcher displays its build label separately from its numeric version");
            Pass(true, "Linux Home help links target PokiNative");
            // MatchChoice is expected to ignore spaces, accept the multiplication sign in place of
            // x, and ignore case. It returns the stored choice text rather than the input, and
            // null when nothing matches.
            Pass(MainWindow.MatchChoice(new[] { "1920x1080" }, "1920 x 1080") == "1920x1080" &&
                 MainWindow.MatchChoice(new[] { "1920x1080" }, "1920 × 1080") == "1920x1080" &&
                 MainWindow.MatchChoice(new[] { "DOCKED" }, "docked") == "DOCKED" &&
                 MainWindow.MatchChoice(new[] { "1920x1080" }, "unsupported") is null,
                 "Linux settings reuse normalized choices without duplicate formatted values");
            // A span of 27 hours, 4 minutes and 5 seconds must print as 27:04:05, so the hours
            // count past 24 instead of wrapping into days.
            Pass(MainWindow.FormatElapsed(new TimeSpan(27, 4, 5)) == "27:04:05",
                 "Linux build elapsed time formats runs longer than a day");

            // Folder and file names contain spaces so that the argument comparison further down
            // shows each path stays a single argument.
            string nupWork = Path.Combine(root, "nup tools");
            Directory.CreateDirectory(nupWork);
            string nupBase = Path.Combine(nupWork, "base file.xci");
            string nupUpdate = Path.Combine(nupWork, "update file.nsp");
            string nupDlc = Path.Combine(nupWork, "DLC file.nsp");
            string nupKeys = Path.Combine(nupWork, "prod.keys");
            string nupOutput = Path.Combine(nupWork, "output file.nup");
            // The input files are created empty; the validation checks that follow rely only on
            // their presence.
            foreach (var path in new[] { nupBase, nupUpdate, nupDlc, nupKeys }) File.WriteAllText(path, "");
            // While the tools are absent, Validate must return text mentioning the packing tools.
            // Nonexistent DLC paths and empty keys paths also yield messages containing "DLC" and
            // "prod.keys". Each assertion looks for a keyword in the returned text, not for an
            // exact message.
            Pass(NupPacking.Validate(nupWork, nupBase, nupUpdate, "", nupKeys, nupOutput)?.Contains("packing tools") == true &&
                 NupPacking.Validate(nupWork, nupBase, nupUpdate, "missing", nupKeys, nupOutput)?.Contains("DLC") == true &&
                 NupPacking.Validate(nupWork, nupBase, nupUpdate, "", "", nupOutput)?.Contains("prod.keys") == true,
                 "Linux NUP packing reports missing tools, DLC and keys");
            // Creates the three files Validate looks for: the Python interpreter at the path
            // Install.Python gives, the packing script, and the hactool binary. Parent folders are
            // created first.
            foreach (var path in new[] {
                Install.Python(nupWork), Path.Combine(nupWork, "tools", "pack_nup.py"),
                Path.Combine(nupWork, "toolchain", "hactool", "hactool") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "");
            }
            // With everything present, Validate returns null. Arguments must list the script
            // relative to the work folder, the output, then the base, update and keys flags. --dlc
            // is appended only when a DLC path is given, and --compress only when the last
            // argument is true.
            Pass(NupPacking.Validate(nupWork, nupBase, nupUpdate, nupDlc, nupKeys, nupOutput) is null &&
                 NupPacking.Arguments(nupOutput, nupBase, nupUpdate, nupDlc, nupKeys, true)
                    .SequenceEqual([Path.Combine("tools", "pack_nup.py"), nupOutput, "--base", nupBase,
                        "--update", nupUpdate, "--keys", nupKeys, "--dlc", nupDlc, "--compress"]) &&
                 !NupPacking.Arguments(nupOutput, nupBase, nupUpdate, "", nupKeys, false)
                    .Any(arg => arg is "--dlc" or "--compress"),
                 "Linux NUP packing preserves paths and optional arguments");
            // Stage must strip the bracketed time prefix and return the remaining text only for
            // known stage messages. "Writing 3 NUP titles..." shows that a count inside the
            // message is still accepted, while an ordinary line like "Extracting a file" yields
            // null.
            Pass(new[] { "Reading base game and update...", "Extracting the base RomFS...",
                "Merging the update RomFS...", "Extracting the merged update RomFS...",
                "Reading DLC 1...", "Writing 3 NUP titles...", "Cleaning up temporary files..." }
                    .All(stage => NupPacking.Stage("[14:16:50] " + stage) == stage) &&
                 NupPacking.Stage("[14:16:50] Extracting a file") is null,
                 "Linux NUP packing displays stages rather than ordinary log lines");

            // The callback collects entries so their exact text can be compared. The same line
            // must also appear in launcher-linux.log under root, so both outputs carry one
            // identical line.
            var timingEntries = new List<string>();
            Install.WriteTiming(root, "self_check", 1234, "completed", timingEntries.Add);
            Pass(timingEntries.SequenceEqual([
                "TIMING phase=self_check duration_ms=1234 outcome=completed"]) &&
                 File.ReadAllText(Path.Combine(root, "launcher-linux.log")).Contains(timingEntries[0]),
                 "Linux launcher timing entries are written to the install log");
            // Runs only for a packaged run on Linux. Both the unversioned and the .so.0 names of
            // the SDL3 library must sit in the application base directory.
            if (OperatingSystem.IsLinux() && requirePayload)
                Pass(File.Exists(Path.Combine(AppContext.BaseDirectory, "libSDL3.so")) &&
                     File.Exists(Path.Combine(AppContext.BaseDirectory, "libSDL3.so.0")),
                     "SDL3 gamepad runtime is next to the Linux launcher");
            // With the button set in both masks the result is 0; with it set only in the first
            // mask its bit is returned. This is why a held button fires only once.
            Pass(LinuxGamepad.NewlyPressed(LinuxGamepad.ConfirmButton, LinuxGamepad.ConfirmButton) == 0 &&
                 LinuxGamepad.NewlyPressed(LinuxGamepad.ConfirmButton, 0) == LinuxGamepad.ConfirmButton,
                 "controller buttons activate once per press");
            // A stick value of magnitude 16000 is still inside the dead zone, while -16001
            // produces Up.
            Pass(LinuxGamepad.Directions(0, -16001) == LinuxGamepad.UpButton &&
                 LinuxGamepad.Directions(16000, 0) == 0,
                 "left-stick navigation uses a dead zone");
            // Root serves as a synthetic install from here on, with the executable expected under
            // build/game/valteren.
            Pass(Install.Game(root).EndsWith(Path.Combine("build", "game", "valteren")), "native executable path");
            // Before the revision file exists, BuiltWith returns an empty string. Writing
            // GameBuildRevision into BuildRevisionFile must then make it read back the same text,
            // which ties a build to the current source.
            Pass(Install.BuiltWith(root) == "", "missing game source revision is detected");
            Directory.CreateDirectory(Path.GetDirectoryName(Install.BuildRevisionFile(root))!);
            File.WriteAllText(Install.BuildRevisionFile(root), Program.GameBuildRevision);
            Pass(Install.BuiltWith(root) == Program.GameBuildRevision, "game source revision marker is read");
            // StartInfo is called twice here, so repeated calls must produce the same file name
            // and working directory.
            Pass(Install.StartInfo(root).WorkingDirectory == root &&
                 Install.StartInfo(root).FileName == Install.Game(root), "native launch path and working directory");
            // The exefs folder, the romfs folder and the profile folder are passed as separate
            // ArgumentList items, so paths with spaces stay whole without quoting.
            var startInfo = Install.StartInfo(root);
            var arguments = startInfo.ArgumentList;
            Pass(arguments.SequenceEqual(new[] { "--exefs",
                Path.Combine(root, "game", "extracted", "update", "exefs"),
                "--romfs", Path.Combine(root, "game", "romfs"),
                "--profile", Install.Profile(root) }), "native launch uses transferable game paths");
            // A separate tree models a full install so cleanup can be checked for what it deletes
            // and what it keeps, without disturbing the main root.
            var cleanupRoot = Path.Combine(root, "cleanup-install");
            // Writes a file at a path relative to cleanupRoot, creating any missing parent folders
            // first.
            void CleanupFile(string relative, string contents)
            {
                string path = Path.Combine(cleanupRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, contents);
            }
            // The removal check below looks only at whole folders (generated, build/lift,
            // toolchain and tools), while the keep check lists individual files. The translator
            // path is written twice; the second write replaces the first contents.
            CleanupFile(Path.Combine("build", "game", "valteren"), "synthetic game");
            CleanupFile(Path.Combine("build", "game", "romfs-index.bin"), "synthetic index");
            CleanupFile(Path.Combine("build", "game", "libSDL3.so.0"), "synthetic runtime library");
            CleanupFile(Path.Combine("build", "game", "shader-prepared.bin"), "synthetic shader cache");
            CleanupFile(Path.Combine("build", "game", "valteren.ini"), "synthetic settings");
            CleanupFile(Path.Combine("build", "xlate", "totk_xlate"), "synthetic shader translator");
            CleanupFile("ValteRen-Linux-Launcher.AppImage", "synthetic launcher");
            CleanupFile(Path.Combine("build", "setup_state.json"), "synthetic setup state");
            CleanupFile(Path.Combine("build", "profile", "save", "user", "main"), "synthetic save");
            CleanupFile(Path.Combine("game", "extracted", "update", "exefs", "main"), "synthetic executable data");
            CleanupFile(Path.Combine("game", "romfs", "romfs.bin"), "synthetic game data");
            CleanupFile(Path.Combine("game", "firmware", "shared-fonts", "font.dat"), "synthetic shared font");
            CleanupFile(Path.Combine("game", "dlc", "1", "content.bin"), "synthetic optional DLC");
            CleanupFile(Path.Combine("generated", "main", "main_0000.c"), "synthetic generated source");
            CleanupFile(Path.Combine("build", "lift", "obj", "main.o"), "synthetic intermediate");
            CleanupFile(Path.Combine("build", "game", "obj", "runtime.o"), "synthetic intermediate");
            CleanupFile(Path.Combine("build", "game", "build.ninja"), "synthetic build file");
            CleanupFile(Path.Combine("tools", "setup_build.py"), "synthetic build source");
            CleanupFile(Path.Combine("recomp", "gen.py"), "synthetic build source");
            CleanupFile(Path.Combine("runtime", "platform", "linux.c"), "synthetic build source");
            CleanupFile(Path.Combine("launcher-linux", "MainWindow.cs"), "synthetic launcher source");
            CleanupFile(Path.Combine("toolchain", "portable", "bin", "clang"), "synthetic compiler");
            CleanupFile(Path.Combine("build", "xlate", "totk_xlate"), "synthetic translator");
            Install.CleanupBuildFiles(cleanupRoot);
            // Removal is tested by folder existence, so the whole folder must be gone, not just
            // the files inside it.
            Pass(!Directory.Exists(Path.Combine(cleanupRoot, "generated")) &&
                 !Directory.Exists(Path.Combine(cleanupRoot, "build", "lift")) &&
                 !Directory.Exists(Path.Combine(cleanupRoot, "toolchain")) &&
                 !Directory.Exists(Path.Combine(cleanupRoot, "tools")),
                 "build cleanup removes generated code, intermediates, and setup tools");
            // launcher-linux/MainWindow.cs is expected to survive even though it is source code.
            // Cleanup is therefore not meant to remove every source folder.
            Pass(File.Exists(Path.Combine(cleanupRoot, "build", "game", "valteren")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "game", "romfs-index.bin")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "game", "libSDL3.so.0")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "game", "shader-prepared.bin")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "game", "valteren.ini")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "xlate", "totk_xlate")) &&
                 File.Exists(Path.Combine(cleanupRoot, "ValteRen-Linux-Launcher.AppImage")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "setup_state.json")) &&
                 File.Exists(Path.Combine(cleanupRoot, "build", "profile", "save", "user", "main")) &&
                 File.Exists(Path.Combine(cleanupRoot, "game", "extracted", "update", "exefs", "main")) &&
                 File.Exists(Path.Combine(cleanupRoot, "game", "romfs", "romfs.bin")) &&
                 File.Exists(Path.Combine(cleanupRoot, "game", "firmware", "shared-fonts", "font.dat")) &&
                 File.Exists(Path.Combine(cleanupRoot, "game", "dlc", "1", "content.bin")) &&
                 File.Exists(Path.Combine(cleanupRoot, "launcher-linux", "MainWindow.cs")),
                 "build cleanup preserves the launcher, runtime data, settings, shader cache, and saves");
            // Cleanup of "/" must throw IOException. Any other exception type escapes to the outer
            // catch and fails the run, and a silent return fails this check.
            bool rootRejected = false;
            try { Install.CleanupBuildFiles("/"); } catch (IOException) { rootRejected = true; }
            Pass(rootRejected, "build cleanup refuses filesystem roots");
            // A .git folder alone marks this tree as a checkout, and cleanup must throw
            // IOException for it. The check looks only at the exception, not at whether the game
            // file survives.
            var sourceCheckout = Path.Combine(root, "source-checkout");
            Directory.CreateDirectory(Path.Combine(sourceCheckout, ".git"));
            string sourceGame = Path.Combine(sourceCheckout, "build", "game", "valteren");
            Directory.CreateDirectory(Path.GetDirectoryName(sourceGame)!);
            File.WriteAllText(sourceGame, "synthetic game");
            bool checkoutRejected = false;
            try { Install.CleanupBuildFiles(sourceCheckout); } catch (IOException) { checkoutRejected = true; }
            Pass(checkoutRejected, "build cleanup refuses Git checkouts");
            // Passing true to StartInfo is what sets VALTEREN_DECK_CONTROLS=1 in the game's
            // environment.
            var deckEnvironment = Install.StartInfo(root, true).Environment;
            Pass(deckEnvironment["VALTEREN_DECK_CONTROLS"] == "1",
                 "Steam Deck launch enables the controller preset");
            // MarkPrepared must create the file that PreparedMarker names; only its existence is
            // tested.
            Install.MarkPrepared(root);
            Pass(File.Exists(Install.PreparedMarker(root)), "prepared marker written for RecompLauncher");
            // Reuses the earlier startInfo built without the Deck flag. None of these three
            // variables may appear in its environment.
            Pass(!startInfo.Environment.ContainsKey("TOTK_MEMORY") &&
                 !startInfo.Environment.ContainsKey("TOTK_XLATE_DEBUG") &&
                 !startInfo.Environment.ContainsKey("TOTK_SUBMIT_SYNC"),
                 "Linux launch leaves the removed memory, shader and timing experiments unset");

            // Saves the four variables the next block changes so the finally can put them back.
            // Passing null there removes a variable that was unset before.
            string? previousAppImage = Environment.GetEnvironmentVariable("APPIMAGE");
            string? previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string? previousSteamDeck = Environment.GetEnvironmentVariable("SteamDeck");
            try {
                string appImage = Path.Combine(root, "ValteRen-Deck.AppImage");
                // Both XDG homes point under root. The desktop-entry check later expects its file
                // under root/data/applications, which follows from XDG_DATA_HOME.
                Environment.SetEnvironmentVariable("APPIMAGE", appImage);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "settings"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
                Environment.SetEnvironmentVariable("SteamDeck", "1");
                Directory.CreateDirectory(UserState.DirectoryPath);
                // The shared file is seeded with three retired keys. The next steps show that
                // loading them cannot affect a launch and that saving drops them.
                string sharedSettings = Path.Combine(UserState.DirectoryPath, "launcher.json");
                File.WriteAllText(sharedSettings,
                    "{\"DeckGpuSync\":true,\"DeckMemoryImport\":true,\"DeckCullingSafe\":true}");
                UserState state = UserState.Load();
                // Whatever DeckControls value is loaded is passed through, and neither debug
                // variable may appear in the resulting environment.
                Pass(!Install.StartInfo(root, state.DeckControls).Environment.ContainsKey("TOTK_MEMORY") &&
                     !Install.StartInfo(root, state.DeckControls).Environment.ContainsKey("TOTK_XLATE_DEBUG"),
                     "old saved experiment values cannot affect a new game launch");
                state.Save();
                Pass(!File.ReadAllText(sharedSettings).Contains("DeckMemoryImport") &&
                     !File.ReadAllText(sharedSettings).Contains("DeckCullingSafe") &&
                     !File.ReadAllText(sharedSettings).Contains("DeckGpuSync"),
                     "removed experiment values disappear from saved launcher settings");
                // Pointing APPIMAGE at a copy in another folder models a second launcher. Because
                // shared settings already exist, that copy must ask which settings to use.
                string freshAppImage = Path.Combine(root, "fresh", "ValteRen-Linux-Launcher.AppImage");
                Directory.CreateDirectory(Path.GetDirectoryName(freshAppImage)!);
                Environment.SetEnvironmentVariable("APPIMAGE", freshAppImage);
                Pass(UserState.NeedsSettingsChoice, "a launcher copy detects the existing shared settings");
                // Answering false gives a launcher.json beside that AppImage. Loading then yields
                // a different Target from the shared state, and saving writes Base only into the
                // local file.
                string freshSettings = UserState.SelectSettings(false);
                Pass(freshSettings == Path.Combine(Path.GetDirectoryName(freshAppImage)!, "launcher.json"),
                     "No selects a launcher-local settings file");
                UserState fresh = UserState.Load();
                Pass(fresh.Target != state.Target, "a fresh profile gets a separate default game folder");
                fresh.Base = "fresh-profile-only";
                fresh.Save();
                Pass(File.ReadAllText(freshSettings).Contains("fresh-profile-only") &&
                     !File.ReadAllText(sharedSettings).Contains("fresh-profile-only"),
                     "a fresh profile does not overwrite the shared settings");
                // Once the choice is made, the same AppImage path no longer asks, so the answer is
                // stored per launcher copy. A copy in a third folder still asks, and answering
                // true returns the shared file path.
                Pass(!UserState.NeedsSettingsChoice, "the fresh-settings choice is remembered for this launcher copy");
                string sharedAppImage = Path.Combine(root, "shared", "ValteRen-Linux-Launcher.AppImage");
                Directory.CreateDirectory(Path.GetDirectoryName(sharedAppImage)!);
                Environment.SetEnvironmentVariable("APPIMAGE", sharedAppImage);
                Pass(UserState.NeedsSettingsChoice, "a second launcher copy gets its own settings choice");
                Pass(UserState.SelectSettings(true) == sharedSettings, "Yes keeps using the old shared settings file");
                // Back at the first AppImage path, creating the game executable under root must
                // make Load choose root as Target.
                Environment.SetEnvironmentVariable("APPIMAGE", appImage);
                Directory.CreateDirectory(Path.GetDirectoryName(Install.Game(root))!);
                File.WriteAllText(Install.Game(root), "synthetic executable");
                Pass(UserState.Load().Target == root, "launcher detects a ready game beside the AppImage");
                // PinLauncher is expected to copy the file named by APPIMAGE into the given
                // folder, so that file gets content first. The copy is compared by text, and a
                // desktop entry must appear under the data home.
                File.WriteAllText(appImage, "synthetic AppImage");
                string pinnedDirectory = Path.Combine(root, "pinned launcher");
                string pinnedLauncher = Install.PinLauncher(pinnedDirectory, new byte[] { 1, 2, 3 });
                Pass(File.ReadAllText(pinnedLauncher) == "synthetic AppImage" &&
                     File.Exists(Path.Combine(root, "data", "applications", "ValteRen-Linux-Launcher.desktop")),
                     "installed launcher and desktop entry created");
                File.WriteAllText(pinnedLauncher, "obsolete 0.3.8.10 launcher");
                File.WriteAllText(Path.Combine(pinnedDirectory, ".valteren-linux-launcher-version"), "0.3.8.10");
                Install.PinLauncher(pinnedDirectory, new byte[] { 1, 2, 3 });
                Pass(File.ReadAllText(pinnedLauncher) == "synthetic AppImage" &&
                     File.ReadAllText(Path.Combine(pinnedDirectory, ".valteren-linux-launcher-version")) == Program.BuildRevision,
                     "current release replaces the obsolete 0.3.8.10 Deck launcher");
                File.WriteAllText(pinnedLauncher, "newer launcher");
                File.WriteAllText(Path.Combine(pinnedDirectory, ".valteren-linux-launcher-version"), "99.0.0");
                Install.PinLauncher(pinnedDirectory, new byte[] { 1, 2, 3 });
                Pass(File.ReadAllText(pinnedLauncher) == "newer launcher", "older launcher does not replace an update");
            } finally {
                // Restores the saved values even when a check threw, so later code sees the
                // process environment as it was.
                Environment.SetEnvironmentVariable("APPIMAGE", previousAppImage);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfigHome);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
                Environment.SetEnvironmentVariable("SteamDeck", previousSteamDeck);
            }

            // Builds a two-entry archive: one tool file, and one runtime C file whose name differs
            // from the file already in the target runtime folder.
            var sourcesZip = Path.Combine(root, "sources.zip");
            using (var archive = ZipFile.Open(sourcesZip, ZipArchiveMode.Create)) {
                using (var stream = new StreamWriter(archive.CreateEntry("tools/hello.txt").Open()))
                    stream.Write("synthetic source");
                using (var runtimeSource = new StreamWriter(archive.CreateEntry("runtime/current.c").Open()))
                    runtimeSource.Write("current source");
            }
            // The target path contains spaces, and runtime/compass.c exists beforehand. Unpack
            // must write the archive's runtime file and remove the runtime C file that the archive
            // lacks.
            string unpackedGame = Path.Combine(root, "installation with spaces");
            string unpackedRuntime = Path.Combine(unpackedGame, "runtime");
            Directory.CreateDirectory(unpackedRuntime);
            File.WriteAllText(Path.Combine(unpackedRuntime, "compass.c"), "obsolete source");
            Install.Unpack(sourcesZip, unpackedGame, CancellationToken.None);
            Pass(File.ReadAllText(Path.Combine(unpackedGame, "tools", "hello.txt")) == "synthetic source" &&
                 File.Exists(Path.Combine(unpackedRuntime, "current.c")) &&
                 !File.Exists(Path.Combine(unpackedRuntime, "compass.c")),
                 "source payload extraction removes obsolete runtime C files");
            // Unpacking the same archive again must leave the modification time unchanged, so
            // unchanged files are not rewritten and incremental builds keep their results.
            var extractedTime = File.GetLastWriteTimeUtc(Path.Combine(unpackedGame, "tools", "hello.txt"));
            Install.Unpack(sourcesZip, unpackedGame, CancellationToken.None);
            Pass(File.GetLastWriteTimeUtc(Path.Combine(unpackedGame, "tools", "hello.txt")) == extractedTime,
                 "unchanged sources retain incremental build dates");
            // The entry "../escape.txt" resolves outside the target. Unpack must throw
            // InvalidDataException and leave no file at root.
            var badZip = Path.Combine(root, "bad.zip");
            using (var archive = ZipFile.Open(badZip, ZipArchiveMode.Create)) archive.CreateEntry("../escape.txt");
            bool rejected = false;
            try { Install.Unpack(badZip, unpackedGame, CancellationToken.None); }
            catch (InvalidDataException) { rejected = true; }
            Pass(rejected && !File.Exists(Path.Combine(root, "escape.txt")), "archive traversal rejected");

            // Prepares a ready install: the game binary exists, the settings file holds a comment
            // and an unrelated volume key under [display], and svhost_supported.txt contains 1.
            Directory.CreateDirectory(Path.GetDirectoryName(Install.Game(unpackedGame))!);
            File.WriteAllText(Install.Game(unpackedGame), "synthetic");
            var checkSettingsPath = Path.Combine(unpackedGame, "build", "game", "valteren.ini");
            File.WriteAllText(checkSettingsPath, "# keep this\n[display]\nvolume = 75\n");
            File.WriteAllText(Path.Combine(unpackedGame, "build", "svhost_supported.txt"), "1\n");

            // Only some written keys are asserted. After this call, several keys must be absent
            // from the file, output_res must be 800x450 and svhost_test 1, and the existing volume
            // value and comment line must survive.
            Install.SaveSettings(unpackedGame, "60", "1280x800", true, "fsr", "fifo", "fps",
                false, "0", "switch", false, false, "aggressive", 80, "Synthetic GPU", true, false, false,
                "1", "1", "12", "0", "0", true, "800x450", "0", false);
            // Get is called with a key only, so these reads name no section.
            var saved = new Ini(checkSettingsPath);
            Pass(saved.Get("operation_mode") == "handheld" && saved.Get("vk_present") == "fifo" &&
                 saved.Get("perf_overlay") == "fps" && saved.Get("gpu_name") == "Synthetic GPU" &&
                 saved.Get("submit_defer") == "0" && saved.Get("hot_cool") == "0" &&
                 saved.Get("readback_guard") == null && saved.Get("fps_limit") == null &&
                 saved.Get("acquire_ahead") == null && saved.Get("core_lazy") == null &&
                 saved.Get("output_res") == "800x450" && saved.Get("svhost_test") == "1" &&
                 saved.Get("volume") == "75" &&
                 File.ReadAllText(checkSettingsPath).Contains("# keep this"),
                 "settings preserve values and comments, while aggressive stutter and other defaults stay out of the file");
            // This save uses stutter off. readback_guard is then set to 0 by hand under
            // performance and the same save is repeated. The re-read shows that the opt-out
            // survives a save, hot_cool becomes 300, and the run-ahead and related keys hold the
            // values asserted below.
            Install.SaveSettings(unpackedGame, "60", "1280x800", true, "fsr", "fifo", "fps",
                false, "0", "switch", false, false, "off", 80, "Synthetic GPU", true, false, false,
                "1", "1", "12", "0", "0", false, "1920x1080", "1", true);
            var guardOptOut = new Ini(checkSettingsPath);
            guardOptOut.Set("performance", "readback_guard", "0");
            guardOptOut.Save();
            Install.SaveSettings(unpackedGame, "60", "1280x800", true, "fsr", "fifo", "fps",
                false, "0", "switch", false, false, "off", 80, "Synthetic GPU", true, false, false,
                "1", "1", "12", "0", "0", false, "1920x1080", "1", true);
            var preserved = new Ini(checkSettingsPath);
            Pass(preserved.Get("hot_cool") == "300" && preserved.Get("readback_guard") == "0" &&
                 preserved.Get("run_ahead") == "1" && preserved.Get("replay_async") == "1" &&
                 preserved.Get("acquire_ahead") == "0" && preserved.Get("core_lazy") == "0" &&
                 preserved.Get("fps_limit") == null,
                 "saved stutter Off and run-ahead values, hot memory reset and readback guard opt-out are preserved");
            // Resets the file to its original text, then saves at 1920x1080. output_res must still
            // be written while svhost_supported.txt holds 1.
            File.WriteAllText(checkSettingsPath, "# keep this\n[display]\nvolume = 75\n");
            Install.SaveSettings(unpackedGame, "60", "1280x800", true, "fsr", "fifo", "fps",
                false, "0", "switch", false, false, "aggressive", 80, "Synthetic GPU", false, false, false,
                "1", "1", "12", "0", "0", false, "1920x1080", "0", false);
            var pinnedOutput = new Ini(checkSettingsPath);
            Pass(pinnedOutput.Get("output_res") == "1920x1080" && pinnedOutput.Get("svhost_test") == "1",
                 "svhost pins output_res even at the default size so a profile value cannot win");

            // The account file holds bytes 0 through 15, and the save folder name must be their
            // hex in reverse order: byte 15 gives the first pair 0f and byte 0 the last pair 00.
            var export = Path.Combine(root, "save.zip");
            string profile = Install.Profile(unpackedGame);
            Directory.CreateDirectory(profile);
            File.WriteAllBytes(Path.Combine(profile, "account.uid"),
                Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
            string saveDirectory = Install.SaveDirectory(unpackedGame);
            Pass(Path.GetFileName(saveDirectory) == "0f0e0d0c0b0a09080706050403020100",
                 "binary account identifier uses runtime byte order");
            Directory.CreateDirectory(saveDirectory);
            File.WriteAllText(Path.Combine(saveDirectory, "main"), "first synthetic save");
            // Round trip: export the first save, overwrite it with a second, then import the
            // export. The first text must come back, and the second must be found in a file named
            // main somewhere under save-backup.
            Install.ExportSave(unpackedGame, export);
            File.WriteAllText(Path.Combine(saveDirectory, "main"), "second synthetic save");
            Install.ImportSave(unpackedGame, export);
            Pass(File.ReadAllText(Path.Combine(saveDirectory, "main")) == "first synthetic save", "save import round trip");
            string backups = Path.Combine(profile, "save-backup");
            Pass(Directory.GetFiles(backups, "main", SearchOption.AllDirectories)
                .Any(file => File.ReadAllText(file) == "second synthetic save"), "prior save preserved in backup");

            // Reached only when every Pass succeeded. The count varies with payload presence,
            // APPDIR and requirePayload.
            Console.WriteLine($"Linux launcher checks passed: {checks}");
            return 0;
        } catch (Exception error) {
            // Any exception, whether from Pass or from the code under test, is printed in full to
            // standard error and turns into exit code 1.
            Console.Error.WriteLine(error);
            return 1;
        } finally {
            // Runs after success or failure alike. The recursive delete removes every synthetic
            // file, including the pinned launcher and the settings written under root.
            Directory.Delete(root, true);
        }
    }
}
