/*
 * Gathers the machine's hardware and Windows details, the tail of the game log and the caller's
 * version fields into a pre-filled GitHub issue form. Detect runs a single PowerShell query that
 * prints compact JSON, falls back to the registry for the CPU name and to GlobalMemoryStatusEx for
 * the memory size, and swallows any failure, so any field may come back empty. LogTail keeps the
 * newest log lines that fit the caller's remaining room. Text and Open read the same fields
 * dictionary: Open needs a "report" key, and Text needs every key it names.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace VelreVex;

/// Pre-filling a bug report: the machine, the client versions, and the log's final lines.
internal static class Feedback
{
	private const string NewIssue = "https://github.com/example-owner/ValteRen/issues/new";
	public const int ReportLimit = 5000;

	/// Past this length of URL, the report rides the clipboard instead.
	private const int UrlLimit = 2000;
	public record SystemInfo(string Cpu, string Gpu, string Ram, string Windows);

	[DllImport("kernel32.dll")]
	private static extern bool GlobalMemoryStatusEx(ref MemoryStatus s);

	/// The processor, the graphics chip, the memory and Windows's edition, never fatal.
	public static async Task<SystemInfo> Detect()
	{
		var cpu = "";
		var gpu = "";
		var ramType = "";
		long installed = 0;
		try
		{
			// The script skips controllers matching the excluded names, keeps the non-integrated
			// ones when there are any, and joins the rest with " + ". It sums the capacity of
			// every memory module but takes the type of the first module only.
			var start = new ProcessStartInfo("powershell", @"-NoProfile -NonInteractive -Command ""$c=(Get-CimInstance Win32_Processor | Select -First 1).Name;$g=@(Get-CimInstance Win32_VideoController | Where-Object { $_.Name -notmatch 'Basic|Remote|Virtual|Parsec' } | ForEach-Object Name);$d=@($g | Where-Object { $_ -notmatch '^(AMD Radeon\(TM\) Graphics|Intel\(R\) (UHD|HD|Iris).*)$' }); if ($d.Count) { $g=$d };$g=$g -join ' + ';$m=(Get-CimInstance Win32_PhysicalMemory | Measure-Object Capacity -Sum).Sum;$t=(Get-CimInstance Win32_PhysicalMemory | Select -First 1).SMBIOSMemoryType;@{cpu=$c;gpu=$g;type=$t;mem=$m} | ConvertTo-Json -Compress""")
			{
				RedirectStandardOutput = true,
				UseShellExecute = false,
				CreateNoWindow = true,
				StandardOutputEncoding = System.Text.Encoding.UTF8,
			};
			using (var process = Process.Start(start)!)
			{
				// The output is read to the end before waiting for exit, so the process cannot
				// stall on a full output pipe.
				var json = await process.StandardOutput.ReadToEndAsync();
				await process.WaitForExitAsync();
				using var document = JsonDocument.Parse(json);
				// GetProperty throws when a key is absent. The catch then keeps any values already
				// assigned, and the fallbacks below fill in the rest.
				cpu = document.RootElement.GetProperty("cpu").GetString() ?? "";
				gpu = document.RootElement.GetProperty("gpu").GetString() ?? "";
				if (document.RootElement.TryGetProperty("mem", out var memory) && memory.ValueKind == JsonValueKind.Number)
					installed = memory.GetInt64();
				if (document.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.Number)
					ramType = type.GetInt32() switch
					{ 24 => "DDR3", 26 => "DDR4", 34 => "DDR5", 35 => "LPDDR5", 30 => "LPDDR4", _ => ""};
			}
		}
		catch
		{ }
		if (cpu == "")
			cpu = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "") as string ?? "";
		// Example: 17179869184 bytes rounds to 16. When the query gave no size, the kernel's
		// physical total is used instead, and if that call also fails the result is 0 GB.
		var gigabytes = (long)Math.Round((installed > 0 ? installed : (double)TotalMemory()) / (1024 * 1024 * 1024.0));
		var ram = (ramType != "" ? ramType + ", " : "") + $"{gigabytes} GB";
		return new(cpu.Trim(), gpu.Trim(), ram, WindowsName());
	}

	/// Microsoft still reports Windows 11 as 10, so the build number is what tells one from the other.
	public static string WindowsName() => Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";

	[StructLayout(LayoutKind.Sequential)]
	private struct MemoryStatus
	{
		public uint Length, Load;
		public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExtended;
	}

	private static ulong TotalMemory()
	{
		// GlobalMemoryStatusEx requires Length to be set to the struct's size before the call.
		var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
		return GlobalMemoryStatusEx(ref status) ? status.TotalPhys : 0;
	}

	/// The log's final lines, always fitting within what remains of the issue body's size.
	public static string LogTail(string target, int room)
	{
		var file = Path.Combine(Builder.Root(target), "build", "game", "logs", "valteren.log");
		if (!File.Exists(file) || room < 200)
			return "";
		string[] recent;
		// FileShare.ReadWrite lets the log be read while the game still has it open for writing.
		using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		using (var text = new StreamReader(stream))
			recent = text.ReadToEnd().Split('\n');
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var lines = new List<string>();
		// This reserve covers the two fences and the newlines around the kept lines.
		var used = 40; // the fence and its trailing slack
		for (var i = recent.Length - 1; i >= 0; i--)
		{
			// The profile path is masked before the length check, so the masked length is the one
			// that gets counted.
			var line = recent[i].TrimEnd('\r').Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
			// Each line costs its length plus one newline. The walk stops at the first line that
			// does not fit, so the kept lines stay contiguous. Example: with room 300 and used 40,
			// a 270-character line costs 311, so nothing more is taken.
			if (used + line.Length + 1 > room)
				break;
			lines.Insert(0, line);
			used += line.Length + 1;
		}
		return "```\n" + string.Join("\n", lines).Trim() + "\n```";
	}

	/// What lands in GitHub's "other" box, and what rides the clipboard past the URL limit.
	public static string Text(Dictionary<string, string> fields) =>
		$"Launcher version: {fields["launcher"]}\n" +
		$"Game version: {fields["game"]}\n" +
		$"Latest game update (4.0.0): {fields["update"]}\n" +
		$"DLC: {fields["dlc"]}\n" +
		$"GPU: {fields["gpu"]}\n" +
		$"CPU: {fields["cpu"]}\n" +
		$"RAM: {fields["ram"]}\n" +
		$"Windows version: {fields["windows"]}\n\n" + fields["report"];

	/// Opens GitHub's issue form, pre-filled; true when the report rode the URL itself rather than the clipboard.
	public static bool Open(Dictionary<string, string> fields, string title)
	{
		var url = NewIssue + "?template=feedback.yml&title=" + Uri.EscapeDataString(title);
		foreach (var (key, value) in fields)
			if (key != "report")
				url += "&" + key + "=" + Uri.EscapeDataString(value);
		// The limit is checked against the fully escaped URL, so escaping expands the report's
		// length before the comparison.
		var report = url + "&report=" + Uri.EscapeDataString(fields["report"]);
		var fits = report.Length <= UrlLimit;
		if (!fits)
		{
			Clipboard.SetText(fields["report"]);
			// Every other field stays in the URL; only the report is swapped for this note.
			report = url + "&report=" + Uri.EscapeDataString("(The report is on the clipboard: paste it here with Ctrl+V.)");
		}
		try
		{
			Shell.Open(report);
		}
		catch
		{
			// When the browser launch fails, the report goes to the clipboard and Explorer opens
			// the bare form, without the title or fields.
			Clipboard.SetText(fields["report"]);
			Process.Start(new ProcessStartInfo("explorer.exe", $"\"{NewIssue}?template=feedback.yml\"") { UseShellExecute = true });
			return false;
		}
		// True only when the whole report travelled inside the URL.
		return fits;
	}
}
