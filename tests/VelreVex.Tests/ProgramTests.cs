/*
 * Runs the launcher's console modes through Launcher.Run and checks the exit code, standard output
 * and standard error. The --prepare rows lay out empty input files and a folder in a temporary
 * directory, prefix each value argument with that directory, and expect one error line naming the
 * first bad input. The full run builds a target from a zip archive named as an .xci, plays it, and
 * then runs the launcher copy left in the target with the same arguments. The remaining cases
 * cover the window capture and the play errors when no target is given or built.
 */
namespace VelreVex.Tests;

/// <summary>The console modes, run as the parent process runs them.</summary>
public class ProgramTests
{
    /// <summary>
    /// Each row pairs the words after --prepare with the start of the one expected error line; some
    /// messages carry a leading tag such as wrong-input update before the text.
    /// </summary>
    [Theory]
    [InlineData("--game missing.xci", "The base game (.xci, .nsp, or .nup) given with --game was not found.")]
    [InlineData("--game game.iso", "The base game must be an .xci, .nsp, or .nup file.")]
    [InlineData("--game game.xci", "wrong-input update An .xci or .nsp base game needs its 4.0.0 update (.nsp).")]
    [InlineData("--game game.nup --update update.nsp", "wrong-input update The NUP package already supplies the game update")]
    [InlineData("--game game.nup --firmware fw", "wrong-input firmware Reading the firmware needs prod.keys")]
    [InlineData("--game game.xci --update update.nsp", "prod.keys (--keys) are needed for an .xci or .nsp base game and for a DLC.")]
    [InlineData("--game game.xci --update update.nsp --keys prod.keys --dlc missing.nsp", "The DLC file given with --dlc was not found.")]
    [InlineData("--game game.xci --update update.nsp --keys prod.keys --firmware prod.keys", "wrong-input firmware That file is not a .zip")]
    public void PrepareNamesTheWrongInput(string args, string message)
    {
        var folder = Launcher.TempFolder();
        // fw is made as a folder, so the --firmware fw row gets past the existence check and stops
        // on the prod.keys rule instead.
        foreach (var file in new[] { "game.iso", "game.xci", "game.nup", "update.nsp", "prod.keys" })
            File.WriteAllText(Path.Combine(folder, file), "");
        Directory.CreateDirectory(Path.Combine(folder, "fw"));
        // Arguments alternate flag and value, so odd indexes are values and get the folder prefix:
        // --game missing.xci becomes --game <folder>/missing.xci.
        var words = args.Split(' ').Select((w, i) => i % 2 == 1 ? Path.Combine(folder, w) : w);
        // --target is appended to every row, so the missing target never becomes the first
        // problem.
        var (code, _, error) = Launcher.Run(["--prepare", .. words, "--target", folder]);
        Assert.Equal(1, code);
        Assert.StartsWith(message, error.Trim());
        // Exactly one line is allowed, so a trace or a second message fails the row.
        Assert.Single(error.Trim().Split('\n'));
    }

    [Fact]
    public void PrepareBuildsAndPlayStartsTheGame()
    {
        Mirror.Ensure();
        var folder = Launcher.TempFolder();
        var game = Path.Combine(folder, "violet.xci");
        // The archive holds a romfs file, later expected under game/romfs in the target, and a
        // header entry with the title id.
        using (var zip = System.IO.Compression.ZipFile.Open(game, System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("romfs/field/map.bin").Open())) writer.Write("map");
            using (var writer = new StreamWriter(zip.CreateEntry("header.bin").Open())) writer.Write("01008F6008C5E000");
        }
        File.WriteAllText(Path.Combine(folder, "update.nsp"), "update");
        File.WriteAllText(Path.Combine(folder, "prod.keys"), "keys");
        var target = Path.Combine(folder, "target");

        // Given as a user in that folder names them.
        var here = Environment.CurrentDirectory;
        // The relative names in prepare resolve against this folder; the directory is restored
        // before the asserts, so a failed assert does not leave later tests in it.
        Environment.CurrentDirectory = folder;
        string[] prepare = ["--prepare", "--game", "violet.xci", "--update", "update.nsp", "--keys", "prod.keys", "--target", "target"];
        var (code, output, error) = Launcher.Run(prepare);
        var played = Launcher.Run("--play", "--target", "target").Code;
        // The launcher's copy beside the game is one file that runs on its own: its build reads JSON.
        var copy = Launcher.RunExe(Path.Combine(target, "ValteRen-Launcher.exe"), prepare);
        Environment.CurrentDirectory = here;

        Assert.True(code == 0, error);
        Assert.True(copy.Code == 0, copy.Error);
        // Progress lines start with "progress"; at least one starts with 0. and the last is
        // exactly 1.00 Ready.
        Assert.Contains("progress 0.", output);
        Assert.Equal("progress 1.00 Ready", output.Trim().Split('\n').Last().Trim());
        foreach (var file in new[] { "build/game/valteren.exe", "build/launcher_version.txt", "launcher.log", "game/romfs/field/map.bin" })
            Assert.True(File.Exists(Path.Combine(target, "ValteRen", file)), file);

        Assert.Equal(0, played);
        // A started game is recognised by its log under build/game/logs.
        Assert.True(File.Exists(Path.Combine(target, "ValteRen", "build", "game", "logs", "valteren.log")));
    }

    [Fact]
    public void ShotSavesTheWindowAsAPicture()
    {
        var png = Path.Combine(Launcher.TempFolder(), "mods.png");
        // --tab picks the page and --shot writes the window to that PNG path.
        Assert.Equal(0, Launcher.Run("--tab=Mods", "--shot=" + png).Code);
        using var picture = Image.FromFile(png);
        Assert.True(picture.Width >= 800 && picture.Height >= 600);
    }

    [Fact]
    public void PlayNeedsABuiltTarget()
    {
        // Without --target play fails before looking for files; with an empty folder it fails on
        // the missing executable.
        Assert.Equal((1, "The --target installation folder is required."), Short(Launcher.Run("--play")));
        Assert.Equal((1, "The PokiNative game executable was not found. Run setup first."), Short(Launcher.Run("--play", "--target", Launcher.TempFolder())));

        // Keeps only the code and the trimmed error so each case compares as one tuple.
        static (int, string) Short((int Code, string Out, string Error) run) => (run.Code, run.Error.Trim());
    }
}
