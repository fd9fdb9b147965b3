using System.Runtime.InteropServices;
using RenderGet.Core;
using Welbetor.Cli;
using Welbetor.Utils;

namespace Welbetor.Tests;

/// <summary>
/// Runs a command as <c>Program.Main</c> hands it on: <c>Dispatcher.RunAsync</c> with the three
/// platform objects, on the services <see cref="TestServices"/> registers. The host's renderer and
/// its dependencies aren't built here, so stand-ins say rendering isn't available; the vault is the
/// program's own plain-file one. What the command writes to stdout and stderr comes back with its
/// exit code.
/// </summary>
internal static class TestCli
{
    private sealed class NoRenderGetDependencies : IRenderGetDependencies
    {
        public bool Installable() => false;
        public bool Installed() => false;
        public Task<bool> Install() => Task.FromResult(false);
        public Task<bool> Uninstall() => Task.FromResult(false);
    }

    private sealed class NoRenderGet : IRenderGet
    {
        public bool IsAvailable() => false;
        public Task<ResultJson> RenderGetAsync(RenderGetOptions rgo) => throw new NotSupportedException("No renderer in the tests.");
        public ResultJson RenderGetWrapper(RenderGetOptions rgo) => throw new NotSupportedException("No renderer in the tests.");
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int dup(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int dup2(int oldfd, int newfd);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    public static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        TestServices.Register();
        // Each welbetor run is a process of its own, which starts with an empty projects cache.
        ApiCache.Clear();

        // The dispatcher puts its own writers on the process's stdout and stderr when they are
        // redirected, as they are under the test runner, so the two descriptors are pointed at
        // files for the run, and the console writers at the descriptors.
        string outPath = Path.GetTempFileName();
        string errorPath = Path.GetTempFileName();
        TextWriter consoleOut = Console.Out;
        TextWriter consoleError = Console.Error;
        int savedOut = dup(1);
        int savedError = dup(2);
        int code;
        using (FileStream outFile = new(outPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        using (FileStream errorFile = new(errorPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            dup2((int)outFile.SafeFileHandle.DangerousGetHandle(), 1);
            dup2((int)errorFile.SafeFileHandle.DangerousGetHandle(), 2);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            try
            {
                code = await Dispatcher.RunAsync(args, new NoRenderGetDependencies(), new NoRenderGet(), new FileSecretVault());
            }
            finally
            {
                Console.Out.Flush();
                Console.Error.Flush();
                dup2(savedOut, 1);
                dup2(savedError, 2);
                close(savedOut);
                close(savedError);
                Console.SetOut(consoleOut);
                Console.SetError(consoleError);
            }
        }

        (int, string, string) result = (code, File.ReadAllText(outPath), File.ReadAllText(errorPath));
        File.Delete(outPath);
        File.Delete(errorPath);
        return result;
    }
}
