/*
 * A stand-in for the built game (valteren.exe), which the real toolchain would translate from the
 * user's game. It does only what the launcher asks of the game:
 *   (no flag)          logs the start (time and arguments) to logs/valteren.log beside itself, exits 0;
 *   --print-settings   one line "key<TAB>value<TAB>source<TAB>range" per setting the launcher's
 *                      Settings page edits: source "ini" when valteren.ini beside the exe sets it,
 *                      else "default" with the game's own default; range "min-max" for numbers
 *                      the game limits, else empty. It has no per-machine profile, so it never
 *                      reports the source "profile";
 *   --list-gpus        one line "id<TAB>name" per graphics adapter, taken from the environment
 *                      variable VELREVEX_GPUS (names separated by ';', none when unset).
 */
using System;
using System.IO;
using System.Linq;

static class Game
{
    /// <summary>The game's defaults, the same the launcher assumes when a key is missing.</summary>
    static readonly (string key, string value, string range)[] Settings =
    {
        ("fullscreen", "0", ""), ("window_size", "1920x1080", ""), ("output_res", "1920x1080", ""),
        ("fps_limit", "60", ""), ("vk_present", "mailbox", ""), ("gpu_name", "", ""),
        ("upscaler", "fsr", ""), ("operation_mode", "docked", ""), ("dlaa", "0", ""), ("fsr2", "0", ""),
        ("fsr2_out", "game", ""), ("fsr3", "0", ""), ("fsr3_out", "game", ""), ("dlss_out", "game", ""),
        ("dlaa_preset", "5", ""), ("framegen", "0", "0-4"), ("sharpness", "80", "0-100"), ("perf_overlay", "off", ""),
        ("population", "switch", ""), ("people_shown", "12", "1-48"), ("people_detail", "1", "1-10"),
        ("pokemon_detail", "1", "1-8"), ("ao", "0", "0-3"), ("indirect_light", "0", "0-3"), ("shadow_res", "0", ""),
        ("acquire_ahead", "1", "0-1"), ("core_lazy", "1", "0-1"), ("run_ahead", "0", "0-3"), ("replay_async", "1", "0-1"),
        ("submit_defer", "1", "0-1"), ("hot_cool", "300", ""), ("no_exclusives", "0", "0-1"), ("no_trade_evo", "0", "0-1"),
    };

    static int Main(string[] args)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        if (args.Contains("--list-gpus"))
        {
            var names = (Environment.GetEnvironmentVariable("VELREVEX_GPUS") ?? "").Split(';').Select(n => n.Trim()).Where(n => n != "");
            var id = 0;
            foreach (var name in names)
                Console.WriteLine($"{id++}\t{name}");
            return 0;
        }
        if (args.Contains("--print-settings"))
        {
            var ini = Path.Combine(folder, "valteren.ini");
            var lines = File.Exists(ini) ? File.ReadAllLines(ini) : new string[0];
            foreach (var (key, value, range) in Settings)
            {
                var set = IniValue(lines, key);
                Console.WriteLine(set != null ? $"{key}\t{set}\tini\t{range}" : $"{key}\t{value}\tdefault\t{range}");
            }
            return 0;
        }
        Directory.CreateDirectory(Path.Combine(folder, "logs"));
        File.AppendAllText(Path.Combine(folder, "logs", "valteren.log"),
            $"{DateTime.Now:O} started {string.Join(" ", args)}".TrimEnd() + Environment.NewLine);
        return 0;
    }

    /// <summary>A key's value as the launcher's Ini reads it: "key = value", any section, first one wins.</summary>
    static string IniValue(string[] lines, string key)
    {
        foreach (var line in lines)
        {
            var eq = line.IndexOf('=');
            if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line.Substring(eq + 1).Trim();
        }
        return null;
    }
}
