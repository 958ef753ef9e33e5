/*
 * Holds the records that carry a mod run's per-mod counts and a backup folder, which lists itself
 * by its main file's write time.
 */
namespace VelreVex;

partial class MainForm : Form
{
    record ModResult(int Replaces, int Adds, int Unpacked, bool Code);
    record ModRunResult(List<ModResult> Mods, int Listed, int SizeSkipped, int TypeSkipped);
    record BackupItem(string Dir)
    {
        public override string ToString()
        {
            var stamp = File.GetLastWriteTime(Path.Combine(Dir, "main"));
            var name = Path.GetFileName(Dir);
            // Two spaces separate date and time; a folder name containing -launcher anywhere adds
            // the kept note.
            return $"{stamp:yyyy-MM-dd  HH:mm}" + (name.Contains("-launcher") ? "  (kept by the launcher)" : "");
        }
    }
}
