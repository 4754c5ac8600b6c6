namespace BeldeDor.Data.Terminal;

/// <summary>
/// Westgard multi-rule QC; its key is the algorithm a recipe update falls back to when none is given.
/// </summary>
public static class WestgardMultiRule
{
    public const string AlgorithmKey = "westgard_multirule";
}
