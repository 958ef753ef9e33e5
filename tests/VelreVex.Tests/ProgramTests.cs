using System.Reflection;

namespace VelreVex.Tests;

/// <summary>The console modes' checks of their inputs, as the program itself runs them.</summary>
public class ProgramTests
{
    static int Main(params string[] args) =>
        (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [args])!;

    [Fact]
    public void PlayWithoutTargetFails() => Assert.Equal(1, Main("--play"));
}
