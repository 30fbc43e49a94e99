/*
 * Card entry for army building whose shown cost switches to renegade points when UseRenegade is
 * set and such points exist.
 */
using System.Collections.Generic;
using ReactiveUI;

namespace HeroscapeCardManager.Models;

public class ArmyCardItem : ReactiveObject
{
    public string Name { get; set; } = "";
    public int Cost { get; set; }
    public int? RenegadePoints { get; set; }
    public bool UseRenegade
    {
        get => _useRenegade;
        // DisplayCost is computed, so its change is raised by hand whenever the flag flips.
        set { this.RaiseAndSetIfChanged(ref _useRenegade, value); this.RaisePropertyChanged(nameof(DisplayCost)); }
    }
    private bool _useRenegade;
    /// <summary>
    /// With Cost 100 and RenegadePoints 80, the flag gives 80; a null RenegadePoints keeps 100.
    /// </summary>
    public int DisplayCost => (UseRenegade && RenegadePoints.HasValue) ? RenegadePoints.Value : Cost;
    public string UnitType { get; set; } = "";
    public int FiguresPerCard { get; set; }
    public List<string> Bonded { get; set; } = new();
}
