/*
 * Checks the launcher self-update path end to end against a local Python release server. Host
 * writes a fake release asset into a temp folder, starts the server on a free loopback port, and
 * points the update lookup at it. Each test then asks Updates for the latest release and downloads
 * it into a fresh root. The finally blocks kill the server and clear the environment variable so
 * later tests do not reach a dead host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static JalveTix.Tests.TestApp;

namespace JalveTix.Tests;

public class UpdateTests
{
    /// <summary>
    /// A newer launcher release on the stand-in host, which the Update page is pointed at.
    /// </summary>
    private static Process Host(out string asset)
    {
        string folder = Temp();
        asset = Path.Combine(folder, "PokiNative-0.5.0-linux-x86_64.AppImage");
        File.WriteAllBytes(asset, [0x7f, (byte)'E', (byte)'L', (byte)'F', .. new byte[1100 * 1024]]);
        // Binding to port 0 lets the system pick a free port; the listener is stopped right away
        // so the Python process can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var host = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Repo, "stubs", "releases.py"), port.ToString(), folder }, RedirectStandardOutput = true })!;
        // Blocks until the server writes its first line of output, so no request is sent before it
        // is listening.
        host.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("VALTEREN_RELEASES_URL", $"http://127.0.0.1:{port}/releases/latest");
        return host;
    }

    [Fact]
    public async Task DownloadInstallsTheNewerLauncher()
    {
        using var host = Host(out string asset);
        try
        {
            var release = await Updates.Latest();
            Assert.Equal(new Version(0, 5, 0), release!.Version);
            string root = Temp();
            string installed = await Updates.Download(release, root, [1, 2, 3], _ => { });
            Assert.Equal(File.ReadAllBytes(asset), File.ReadAllBytes(installed));
            // The installed file must have the user-execute bit set.
            Assert.True(File.GetUnixFileMode(installed).HasFlag(UnixFileMode.UserExecute));
            Assert.Equal("0.5.0", File.ReadAllText(Path.Combine(root, ".valteren-linux-launcher-version")));
            Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!,
                "applications", "ValteRen-Linux-Launcher.desktop")));
        }
        finally
        {
            host.Kill();
            Environment.SetEnvironmentVariable("VALTEREN_RELEASES_URL", null);
        }
    }

    [Fact]
    public async Task AChecksumThatDoesNotMatchLeavesNoLauncher()
    {
        using var host = Host(out string asset);
        try
        {
            // Rewrites the asset with a larger body after the server has started, so the served
            // file no longer matches the release data.
            File.WriteAllBytes(asset, [0x7f, (byte)'E', (byte)'L', (byte)'F', .. new byte[1200 * 1024]]);
            var release = await Updates.Latest();
            string root = Temp();
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Updates.Download(release!, root, [1], _ => { }));
            Assert.Equal("The AppImage checksum does not match the release.", error.Message);
            // A failed check must leave nothing behind in the install root.
            Assert.Empty(Directory.GetFiles(root));
        }
        finally
        {
            host.Kill();
            Environment.SetEnvironmentVariable("VALTEREN_RELEASES_URL", null);
        }
    }
}
