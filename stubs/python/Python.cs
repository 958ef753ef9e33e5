/*
 * Stand-in for the pinned Windows Python that the launcher downloads for the build: a small
 * managed python.exe that hands on to the machine's python3 with the same arguments, the same
 * standard streams and the same exit code. The build zips it for the stand-in mirror.
 */
using System.Diagnostics;
using System.Linq;

static class Python
{
    // Mono splits the argument string by the shell's rules, so each argument is single-quoted.
    static string Quote(string argument) => "'" + argument.Replace("'", "'\\''") + "'";

    static int Main(string[] args)
    {
        var start = new ProcessStartInfo("python3", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
