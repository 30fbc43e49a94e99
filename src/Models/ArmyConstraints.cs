/*
 * Settings for building an army: a points target with a relative tolerance, hero counts with a
 * counting mode, allegiance, species, set and publisher filters, and excluded card names.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace HeroscapeCardManager.Models;

public class ArmyConstraints
{
    public int PointsTarget { get; set; } = 500;
    public int HeroCount { get; set; }
    public int BondingHeroCount { get; set; }
    public int FigureLimit { get; set; } = 0;
    public HeroCountMode HeroMode { get; set; } = HeroCountMode.AtMost;
    public List<string> Allegiances { get; set; } = new();
    public List<string> Species { get; set; } = new();
    /// <summary>
    /// Observable so that bound views see exclusions as they are added or removed.
    /// </summary>
    public ObservableCollection<string> ExcludedCardNames { get; set; } = new();
    /// <summary>
    /// Stored as a fraction, not in points; 0.10 means ten percent.
    /// </summary>
    public double PointsTolerance { get; set; } = 0.10;
    public List<string> SelectedSets { get; set; } = new();
    public bool AllowUnowned { get; set; } = false;
    public SetFilterMode SetMode { get; set; }
    public string PublisherFilter { get; set; } = "Both";
    public bool ExcludeCustoms { get; set; } = false;
    public bool UseRenegadePoints { get; set; } = false;
}
