namespace ValteRenLauncher;

internal sealed record PerformancePresetSettings(
    string ShadowResolution,
    string AmbientOcclusion,
    string IndirectLight,
    string Population,
    string PeopleShown,
    string PeopleDetail,
    string PokemonDetail,
    string StutterReduction,
    string RunAhead);

internal static class PerformancePresets
{
    public static string[] Names { get; } = ["Performance", "Balanced", "Quality"];

    /// <summary>
    /// A null or unknown name gives Balanced. Each value is one that the Settings page offers.
    /// </summary>
    public static PerformancePresetSettings Get(string? name) => name switch
    {
        "Performance" => new("off", "0", "0", "switch", "12", "1", "1", "aggressive", "0"),
        "Quality" => new("3072", "3", "3", "enhanced", "24", "8", "6", "aggressive", "0"),
        _ => new("0", "1", "1", "switch", "12", "2", "2", "aggressive", "0")
    };
}
