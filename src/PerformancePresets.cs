/*
 * Maps each of three preset names to a fixed bundle of nine game settings, all held as strings.
 * Names gives the order to offer them in, and Get builds the bundle for one name.
 */
namespace VelreVex;

using System;

/// <summary>One coordinated set of the game's visual and runtime settings.</summary>
internal sealed record PerformancePresetSettings(
    string ShadowResolution, string AmbientOcclusion, string IndirectLight,
    string Population, string PeopleShown, string PeopleDetail,
    string PokemonDetail, string StutterReduction, string RunAhead);

/// <summary>The three public choices.</summary>
internal static class PerformancePresets
{
    internal static readonly string[] Names = ["Balanced", "Performance", "Quality"];

    /// <summary>
    /// Matching is exact and case-sensitive, so a name outside Names, even "balanced", throws
    /// instead of falling back to a default.
    /// </summary>
    internal static PerformancePresetSettings Get(string name) => name switch
    {
        // Balanced keeps the presentation but trims the most expensive
        // rendering effects.
        "Balanced" => new("0", "1", "1", "switch", "12", "2", "2", "aggressive", "0"),
        "Performance" => new("off", "0", "0", "switch", "12", "1", "1", "aggressive", "0"),
        "Quality" => new("3072", "3", "3", "enhanced", "24", "8", "6", "aggressive", "0"),
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown performance preset."),
    };
}
