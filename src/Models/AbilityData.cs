/*
 * Plain name-and-description pair for one card ability, both defaulting to empty.
 */
namespace HeroscapeCardManager.Models;

public class AbilityData
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
