/*
 * Shows a dialog that asks whether to reuse existing shared launcher settings, and finds and
 * installs Linux launcher updates. Updates.Latest reads a releases JSON document and picks the
 * first accepted AppImage asset, plus an optional matching .sha256 asset, as a LinuxRelease.
 * Download streams that asset into a temporary sibling of the target and checks its size, ELF
 * header and optional checksum. It then marks the file executable, moves it over the target,
 * writes a version marker and calls Install.RegisterLauncher. The dialog only raises ChoiceMade;
 * the caller acts on the choice and calls ShowError if saving it fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalveTix;

/// <summary>
/// ChecksumUrl is null when the release has no asset named exactly AssetName plus ".sha256".
/// </summary>
internal sealed record LinuxRelease(Version Version, string AssetName, string DownloadUrl, string? ChecksumUrl, string? PageUrl);

internal sealed class SettingsChoiceWindow : Window
{
    /// <summary>
    /// Empty until ShowError fills it; it sits between the explanation and the buttons.
    /// </summary>
    private readonly TextBlock status = new() { FontSize = 13, Foreground = Brush.Parse("#F0ECFF"), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// True means keep the existing settings and false means start fresh; the window does not close
    /// itself.
    /// </summary>
    public event Action<bool>? ChoiceMade;

    public SettingsChoiceWindow(string legacyPath, string localPath)
    {
        Title = "Launcher settings";
        Width = 620; Height = 350; MinWidth = 540; MinHeight = 310;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#14121F");

        Button fresh = new() { Content = "No, start fresh", Padding = new Thickness(18, 12), Background = Brush.Parse("#9C75F4"), Foreground = Brushes.White };
        Button existing = new() { Content = "Yes, use existing settings", Padding = new Thickness(18, 12), Background = Brush.Parse("#302A46"), Foreground = Brushes.White };
        fresh.Click += (_, _) => ChoiceMade?.Invoke(false);
        existing.Click += (_, _) => ChoiceMade?.Invoke(true);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 12 };
        // The existing-settings button is added first, so it sits left of the fresh button.
        buttons.Children.Add(existing); buttons.Children.Add(fresh);

        StackPanel content = new() { Spacing = 18 };
        content.Children.Add(new TextBlock { Text = "Existing PokiNative launcher settings were found.", FontSize = 20, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock
        {
            Text = $"Use the pre-existing settings?\n\n" +
                $"Yes uses the existing shared settings:\n{legacyPath}\n\n" +
                $"No starts fresh and saves settings in this per-launcher profile:\n{localPath}\n\n" +
                $"Choose a separate installation folder for a separate game build.",
            FontSize = 14, Foreground = Brush.Parse("#C1B7D1"), TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(status);
        content.Children.Add(buttons);
        Content = new Border { Background = Brush.Parse("#211E32"), Padding = new Thickness(28), Child = content };
    }

    /// <summary>
    /// Only the text and colour change; the window stays open so the user can choose again.
    /// </summary>
    public void ShowError(string message)
    {
        status.Text = $"Could not save this choice: {message}";
        status.Foreground = Brush.Parse("#FFA9B4");
    }
}

internal static class Updates
{
    /// <summary>
    /// Each call builds its own client with its own timeout, and callers dispose it with using.
    /// </summary>
    private static HttpClient Client(TimeSpan timeout) => new()
    {
        Timeout = timeout,
        DefaultRequestHeaders =
        {
            UserAgent = { new ProductInfoHeaderValue("ValteRen-Linux", Program.Version) }
        }
    };

    /// <summary>
    /// Both the suffix and one of the four prefixes must match, ignoring case, so
    /// "pokinative-2.1.appimage" passes but "PokiNative-2.1.AppImage.sha256" fails on the suffix.
    /// </summary>
    internal static bool IsSupportedAppImageAsset(string name) => name.EndsWith(".AppImage", StringComparison.OrdinalIgnoreCase) &&
                                                                  (name.StartsWith("PokiNative-", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ValteRen-Linux-Launcher", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ValteRen-Launcher-Linux", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ValteRen-SteamDeck-Installer", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The VALTEREN_RELEASES_URL environment variable, when set, replaces the default endpoint.
    /// </summary>
    public static async Task<LinuxRelease?> Latest(CancellationToken token = default)
    {
        using HttpClient http = Client(TimeSpan.FromSeconds(25));
        using HttpResponseMessage reply = await http.GetAsync(Environment.GetEnvironmentVariable("VALTEREN_RELEASES_URL") ?? "https://api.github.com/repos/example-owner/PokiNative/releases/latest", token);
        // A 404 means no published release and yields null; other error statuses throw from
        // EnsureSuccessStatusCode.
        if (reply.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        reply.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await reply.Content.ReadAsStringAsync(token));
        JsonElement root = document.RootElement;
        // A leading v or V is trimmed, so "v1.4.2" parses as 1.4.2; an unparseable tag yields
        // null.
        if (!Version.TryParse((root.GetProperty("tag_name").GetString() ?? "").TrimStart('v', 'V'), out Version? version))
            return null;
        JsonElement[] assets = root.GetProperty("assets").EnumerateArray().ToArray();
        // With no match, FirstOrDefault gives a default JsonElement whose ValueKind is Undefined,
        // which the next check catches.
        JsonElement asset = assets.FirstOrDefault(a => IsSupportedAppImageAsset(a.GetProperty("name").GetString() ?? ""));
        if (asset.ValueKind == JsonValueKind.Undefined)
            return null;
        string assetName = asset.GetProperty("name").GetString()!;
        string? checksum = assets.Where(a => a.GetProperty("name").GetString() == assetName + ".sha256")
                                 .Select(a => a.GetProperty("browser_download_url").GetString()).FirstOrDefault();
        return new LinuxRelease(version, assetName,
            asset.GetProperty("browser_download_url").GetString()!,
            checksum, root.GetProperty("html_url").GetString());
    }

    public static async Task<string> Download(LinuxRelease release, string root, byte[] icon, Action<int> progress,
        CancellationToken token = default)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException();
        // The path is normalized first so that any form resolving to the filesystem root is
        // refused.
        root = Path.GetFullPath(root);
        if (root == "/")
            throw new IOException("Choose a PokiNative installation folder first.");
        Directory.CreateDirectory(root);
        string target = Path.Combine(root, "ValteRen-Linux-Launcher.AppImage");
        // Writing to a ".download" sibling keeps any existing launcher intact until every check
        // passes.
        string temporary = target + ".download";
        using HttpClient http = Client(TimeSpan.FromMinutes(20));
        try
        {
            using HttpResponseMessage response = await http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;
            await using (Stream input = await response.Content.ReadAsStreamAsync(token))
            await using (FileStream output = File.Create(temporary))
            {
                byte[] buffer = new byte[1024 * 1024];
                long received = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    received += count;
                    // Progress is reported only when Content-Length is known and positive; 30 MiB
                    // of 120 MiB gives 25.
                    if (length > 0) progress((int)Math.Clamp(received * 100 / length.Value, 0, 100));
                }
            }
            // Anything under 1 MiB is rejected as truncated before the header is read.
            if (new FileInfo(temporary).Length < 1024 * 1024)
                throw new InvalidDataException("The downloaded AppImage is incomplete.");
            byte[] header = new byte[4];
            using (FileStream check = File.OpenRead(temporary)) check.ReadExactly(header);
            // An AppImage is an ELF executable, so the first four bytes must be the ELF magic.
            if (!header.SequenceEqual(new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F' }))
                throw new InvalidDataException("The download is not an AppImage.");
            if (release.ChecksumUrl is not null)
            {
                string sums = await http.GetStringAsync(release.ChecksumUrl, token);
                // The first whitespace-separated token is taken, which fits the "hash  filename"
                // layout; it must be 64 hex digits.
                string expected = sums.Split([' ', '\n', '\r', '\t'])[0];
                if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
                    throw new InvalidDataException("The release checksum is invalid.");
                using FileStream check = File.OpenRead(temporary);
                // ToHexString returns uppercase, hence the case-insensitive comparison.
                string actual = Convert.ToHexString(await SHA256.HashDataAsync(check, token));
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The AppImage checksum does not match the release.");
            }
            // Sets rwxr-xr-x so the AppImage can be run directly.
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            // Overwrites any existing target; after the move the temporary file no longer exists,
            // so the cleanup below does nothing.
            File.Move(temporary, target, true);
            // The version marker is written only after the new file is in place.
            File.WriteAllText(Path.Combine(root, ".valteren-linux-launcher-version"), release.Version.ToString());
            Install.RegisterLauncher(root, icon);
            // Reports completion even when Content-Length was missing and no progress was sent.
            progress(100);
            return target;
        }
        finally
        {
            // On any exception or cancellation the partial download is removed, and the exception
            // still propagates.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
