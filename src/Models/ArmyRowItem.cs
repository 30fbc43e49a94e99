/*
 * Read-only display row for one card in an army that precomputes totals, cost text and bond labels
 * from an ArmyCardItem and a quantity. Only ShowRemoveButton notifies bindings when it changes.
 */
using System.Reactive;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI;

namespace HeroscapeCardManager.Models;

public class ArmyRowItem : ReactiveObject
{
    public string Name { get; }
    public int Quantity { get; }
    public int TotalPoints { get; }
    public string CostText { get; }
    public int FiguresPerCard { get; }
    public int TotalFigures { get; }
    public string BondedDisplay { get; }
    public bool HasActiveBond { get; }
    public bool HasBondedDisplay { get; }
    public bool HasInactiveBond { get; }
    public Bitmap? Thumbnail { get; set; }
    public bool HasThumbnail => Thumbnail != null;
    public bool HasNoThumbnail => Thumbnail == null;

    private bool _showRemoveButton;
    public bool ShowRemoveButton
    {
        get => _showRemoveButton;
        set => this.RaiseAndSetIfChanged(ref _showRemoveButton, value);
    }

    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }

    public ArmyRowItem(ArmyCardItem card, int quantity, bool hasActiveBond, bool isEditMode, System.Action onRemove)
    {
        // Cost comes from DisplayCost, so renegade points apply when the card uses them. For
        // example, 80 points times quantity 3 gives a TotalPoints of 240.
        var cost = card.DisplayCost;
        Name = card.Name;
        Quantity = quantity;
        TotalPoints = cost * quantity;
        CostText = $"{cost} pts";
        FiguresPerCard = card.FiguresPerCard;
        TotalFigures = card.FiguresPerCard * quantity;
        HasActiveBond = hasActiveBond;
        // An empty bond list leaves BondedDisplay empty, which also clears HasBondedDisplay and
        // HasInactiveBond.
        BondedDisplay = card.Bonded.Count > 0 ? "Bonds with: " + string.Join(", ", card.Bonded) : "";
        HasBondedDisplay = !string.IsNullOrEmpty(BondedDisplay);
        // A card that has bonds, but no active bond reported by the caller, is flagged as
        // inactive.
        HasInactiveBond = HasBondedDisplay && !hasActiveBond;
        _showRemoveButton = isEditMode;
        // Removal is handed to the action the caller supplies.
        RemoveCommand = ReactiveCommand.Create(onRemove);
    }
}
