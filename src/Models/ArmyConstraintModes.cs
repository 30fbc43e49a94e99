namespace HeroscapeCardManager.Models
{
    /// <summary>
    /// Whether the hero count must equal, not exceed, or reach the limit.
    /// </summary>
    public enum HeroCountMode
    {
        Exactly,
        AtMost,
        AtLeast,
    }

    // ---- Logical mode for set filtering ----
    // ExcludeSelected: filter excludes cards from checked sets
    // IncludeOnlySelected: filter keeps ONLY cards from checked sets
    public enum SetFilterMode
    {
        ExcludeSelected,
        IncludeOnlySelected,
    }
}
