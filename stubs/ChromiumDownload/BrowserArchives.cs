// A stand-in for the archives Playwright's browser download host (its CDN) serves, which cannot be
// reached here. Written from what the installer of Microsoft.Playwright 1.56.0 asks for and checks,
// as its driver package shows (.playwright/package/browsers.json and
// lib/server/registry/index.js, browserFetcher.js, oopDownloadBrowserMain.js), not from the CDN's
// archives. Each archive is made at request time from Debian's installed chromium package.
//
// What `install chromium` of that version does on linux: it installs three things, each from
// <PLAYWRIGHT_DOWNLOAD_HOST>/<path below>, unpacked into <PLAYWRIGHT_BROWSERS_PATH>/<folder>; then it
// makes the executable named below mode 755 and writes INSTALLATION_COMPLETE beside it. The download
// must answer 200 with a Content-Length equal to the bytes sent.
//
//   chromium r1194                 builds/chromium/1194/chromium-linux[-arm64].zip
//                                  -> chromium-1194/chrome-linux/chrome
//   chromium-headless-shell r1194  builds/chromium/1194/chromium-headless-shell-linux[-arm64].zip
//                                  -> chromium_headless_shell-1194/chrome-linux/headless_shell
//   ffmpeg r1011                   builds/ffmpeg/1011/ffmpeg-linux[-arm64].zip
//                                  -> ffmpeg-1011/ffmpeg-linux
//
// Playwright launches chrome-linux/chrome for a headed browser and chrome-linux/headless_shell for a
// headless one, passing --headless itself. Here both are small scripts that run Debian's chromium
// binary where the package put it, /usr/lib/chromium/chromium, so the binary finds its resource files
// (*.pak, icudtl.dat, the V8 snapshots, locales/) beside itself. They pass Playwright's arguments on
// unchanged: a sandboxed launch as root fails, as it should, and the caller decides whether to launch
// again without the sandbox (RG.LaunchChromiumAsync does). Debian's own /usr/bin/chromium launcher is
// not used, since it adds the flags of /etc/chromium.d to every launch.
//
// ffmpeg-linux is asked for too, because `install chromium` always installs ffmpeg beside it;
// Playwright runs it only to record video. It runs Debian's ffmpeg when that package is installed and
// says so when it is not.

using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace ChromiumDownload;

/// <summary>What one request gets: an archive, or a status code with a text saying why not.</summary>
public sealed record ArchiveAnswer(int StatusCode, byte[]? Zip, string? Message)
{
    public static ArchiveAnswer Found(byte[] zip) => new(200, zip, null);
    public static ArchiveAnswer Refused(int statusCode, string message) => new(statusCode, null, message);
}

/// <summary>
/// Builds the archives of Playwright 1.56.0's linux builds of chromium, chromium-headless-shell and
/// ffmpeg from Debian's installed packages.
/// </summary>
public static class BrowserArchives
{
    /// <summary>The Playwright version whose archive names and layout this server serves.</summary>
    public const string PlaywrightVersion = "1.56.0";

    /// <summary>The chromium revision in that version's browsers.json.</summary>
    public const string ChromiumRevision = "1194";

    /// <summary>The ffmpeg revision in that version's browsers.json.</summary>
    public const string FfmpegRevision = "1011";

    /// <summary>Where Debian's chromium package puts the browser binary, its resources beside it.</summary>
    public const string DebianChromium = "/usr/lib/chromium/chromium";

    /// <summary>Where Debian's ffmpeg package puts ffmpeg.</summary>
    public const string DebianFfmpeg = "/usr/bin/ffmpeg";

    // Regular file, rwxr-xr-x (octal 100755), as the upper 16 bits of a zip entry's external
    // attributes; Playwright's unzipper restores the mode from there.
    private const int UnixExecutableFile = 0x81ED;

    /// <summary>
    /// The archive a request path asks for, given as its three parts:
    /// builds/<paramref name="browser"/>/<paramref name="revision"/>/<paramref name="file"/>.
    /// </summary>
    public static ArchiveAnswer Answer(string browser, string revision, string file)
    {
        string? archSuffix = HostArchSuffix();
        if (archSuffix is null)
        {
            return ArchiveAnswer.Refused(404, $"No archives for this machine's architecture ({RuntimeInformation.OSArchitecture}): only linux x64 and arm64 are served.");
        }

        if (browser == "chromium")
        {
            if (revision != ChromiumRevision)
            {
                return UnknownRevision("chromium", revision, ChromiumRevision);
            }
            if (file == $"chromium-linux{archSuffix}.zip")
            {
                return ChromiumArchive("chrome", "chromium");
            }
            if (file == $"chromium-headless-shell-linux{archSuffix}.zip")
            {
                return ChromiumArchive("headless_shell", "chromium-headless-shell");
            }
        }
        else if (browser == "ffmpeg")
        {
            if (revision != FfmpegRevision)
            {
                return UnknownRevision("ffmpeg", revision, FfmpegRevision);
            }
            if (file == $"ffmpeg-linux{archSuffix}.zip")
            {
                return ArchiveAnswer.Found(Zip("ffmpeg-linux", FfmpegScript()));
            }
        }

        return ArchiveAnswer.Refused(404, $"Not served: builds/{browser}/{revision}/{file}. This stand-in serves only what `install chromium` of Playwright {PlaywrightVersion} asks for on linux{archSuffix}: builds/chromium/{ChromiumRevision}/chromium-linux{archSuffix}.zip, builds/chromium/{ChromiumRevision}/chromium-headless-shell-linux{archSuffix}.zip and builds/ffmpeg/{FfmpegRevision}/ffmpeg-linux{archSuffix}.zip.");
    }

    /// <summary>
    /// The suffix Playwright puts on linux archive names for this machine's architecture: none for
    /// x64, "-arm64" for arm64, null for any other. The archives run this machine's own Debian
    /// package, so only its architecture is served.
    /// </summary>
    public static string? HostArchSuffix()
    {
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }
        return RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "",
            Architecture.Arm64 => "-arm64",
            _ => null,
        };
    }

    private static ArchiveAnswer UnknownRevision(string browser, string revision, string known)
    {
        return ArchiveAnswer.Refused(404, $"Not served: {browser} revision {revision}. This stand-in knows the archive layout of Playwright {PlaywrightVersion} only, whose {browser} revision is {known}; a Playwright whose browsers.json names another revision may expect another layout.");
    }

    private static ArchiveAnswer ChromiumArchive(string executableName, string playwrightName)
    {
        if (!File.Exists(DebianChromium))
        {
            return ArchiveAnswer.Refused(503, $"Debian's chromium is not installed on this machine ({DebianChromium} is missing); install it with: apt-get install -y chromium");
        }
        string version = DebianPackageVersion("chromium") ?? "(version unknown)";
        string script = ChromiumScript(playwrightName, version);
        return ArchiveAnswer.Found(Zip("chrome-linux/" + executableName, script));
    }

    private static string ChromiumScript(string playwrightName, string debianVersion)
    {
        return Lines(
            "#!/bin/sh",
            $"# Stands in for Playwright's {playwrightName} build r{ChromiumRevision}: runs Debian's chromium",
            $"# package ({debianVersion}), whose resource files lie beside its binary. Made by",
            "# stubs/ChromiumDownload of the Welbetor repository. Playwright's arguments pass on unchanged.",
            $"exe={DebianChromium}",
            "if [ ! -x \"$exe\" ]; then",
            "  echo \"$0: Debian's chromium is not installed ($exe is missing); install it with: apt-get install -y chromium\" >&2",
            "  exit 127",
            "fi",
            "exec \"$exe\" \"$@\"");
    }

    private static string FfmpegScript()
    {
        return Lines(
            "#!/bin/sh",
            $"# Stands in for Playwright's ffmpeg build r{FfmpegRevision}, which Playwright runs only to record",
            "# video: runs Debian's ffmpeg package. Made by stubs/ChromiumDownload of the Welbetor repository.",
            $"exe={DebianFfmpeg}",
            "if [ ! -x \"$exe\" ]; then",
            "  echo \"$0: Debian's ffmpeg is not installed ($exe is missing); install it with: apt-get install -y ffmpeg\" >&2",
            "  exit 127",
            "fi",
            "exec \"$exe\" \"$@\"");
    }

    private static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

    /// <summary>A zip holding one executable file at <paramref name="entryPath"/>.</summary>
    private static byte[] Zip(string entryPath, string content)
    {
        using MemoryStream buffer = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryPath, CompressionLevel.Optimal);
            entry.ExternalAttributes = UnixExecutableFile << 16;
            using Stream stream = entry.Open();
            byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        }
        return buffer.ToArray();
    }

    /// <summary>The installed version of a Debian package, or null when dpkg does not know it.</summary>
    private static string? DebianPackageVersion(string package)
    {
        try
        {
            ProcessStartInfo start = new ProcessStartInfo("dpkg-query", new[] { "-W", "-f=${Version}", package })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process? process = Process.Start(start);
            if (process is null)
            {
                return null;
            }
            string output = process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 && output.Trim().Length > 0 ? $"{package} {output.Trim()}" : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No dpkg-query on this machine.
            return null;
        }
    }
}
