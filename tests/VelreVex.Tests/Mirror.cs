using System.Diagnostics;
using System.Net.Sockets;

namespace VelreVex.Tests;

/// <summary>The repository's stand-in mirror on 127.0.0.1:8765, started once for the tests that download.</summary>
static class Mirror
{
    static Process? server;

    public static string Repository
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "mirror.py")))
                folder = folder.Parent!;
            return folder.FullName;
        }
    }

    static bool Up()
    {
        try { using var client = new TcpClient("127.0.0.1", 8765); return true; }
        catch (SocketException) { return false; }
    }

    public static void Ensure()
    {
        lock (typeof(Mirror))
        {
            if (Up()) return;
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repository, "stubs", "mirror.py")}\"") { UseShellExecute = false });
            // The run's end: the tests' own AppDomain unloads, or without one the process exits.
            EventHandler stop = (_, _) => { try { server.Kill(); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            for (var i = 0; i < 100 && !Up(); i++) Thread.Sleep(100);
        }
    }
}

/// <summary>The launcher run as its own process, as a parent or a user runs it.</summary>
static class Launcher
{
    public static (int Code, string Out, string Error) Run(params string[] args) =>
        RunExe(Path.Combine(AppContext.BaseDirectory, "VelreVex.exe"), args);

    /// <summary>A launcher exe elsewhere, such as the copy that a build leaves beside the game.</summary>
    public static (int Code, string Out, string Error) RunExe(string exe, params string[] args)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "'" + a + "'")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "velrevex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
