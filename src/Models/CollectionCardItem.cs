/*
 * Collection list row for one card, or for a group header, that keeps the owned count, figures per
 * card and wishlist state in step for data binding. Each int count has a nullable decimal twin
 * that clamps input to zero or more. Each notifying setter also raises the computed properties
 * that depend on it. Setting the quantity through its decimal twin updates Owned, and setting the
 * wishlist amount that way updates IsWishlist. GroupKey gives the heading a row falls under for
 * the chosen grouping.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Avalonia.Media;
using ReactiveUI;

namespace HeroscapeCardManager.Models;

public class CollectionCardItem : ReactiveObject
{
    private bool _isCustom;
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Allegiance { get; set; } = "";
    public string SetName { get; set; } = "";
    public bool IsGroupHeader { get; set; } = false;
    public string GroupHeaderText { get; set; } = "";

    public bool IsCustom
    {
        get => _isCustom;
        // CustomMark reads the field, so it has to be raised here for the mark to refresh.
        set { this.RaiseAndSetIfChanged(ref _isCustom, value); this.RaisePropertyChanged(nameof(CustomMark)); }
    }

    public string CustomMark => _isCustom ? "✓" : "";

    private bool _owned;
    public bool Owned
    {
        get => _owned;
        // The three row-style properties are derived from Owned and need explicit notification.
        set { this.RaiseAndSetIfChanged(ref _owned, value); this.RaisePropertyChanged(nameof(RowBackground)); this.RaisePropertyChanged(nameof(RowForeground)); this.RaisePropertyChanged(nameof(RowFontWeight)); }
    }

    private int _quantity = 0;
    public int Quantity
    {
        get => _quantity;
        // Setting Quantity directly leaves Owned unchanged; only QuantityDecimal keeps the two in
        // step.
        set { this.RaiseAndSetIfChanged(ref _quantity, value); this.RaisePropertyChanged(nameof(QuantityDecimal)); this.RaisePropertyChanged(nameof(TotalFiguresOwned)); }
    }

    public decimal? QuantityDecimal
    {
        get => _quantity;
        set
        {
            // Null becomes 0 and negatives clamp to 0; the cast truncates fractions, so 2.7 is
            // stored as 2.
            var val = Math.Max(0, (int)(value ?? 0));
            if (_quantity != val)
            {
                _quantity = val;
                this.RaisePropertyChanged(nameof(Quantity));
                this.RaisePropertyChanged(nameof(QuantityDecimal));
                this.RaisePropertyChanged(nameof(TotalFiguresOwned));
                // Ownership follows the count: going from 0 to 3 marks the card as owned, and
                // going back to 0 clears it.
                if (val > 0 && !_owned) Owned = true;
                else if (val == 0 && _owned) Owned = false;
            }
        }
    }

    public List<string> Bonded { get; set; } = new();
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; set; } = null!;
    public ReactiveCommand<Unit, Unit> ToggleCustomCommand { get; set; } = null!;

    /// <summary>
    /// A new brush is created on each read while the card is owned.
    /// </summary>
    public IBrush RowBackground => Owned
        ? new SolidColorBrush(Color.Parse("#EBF7EE"), 1.0)
        : Brushes.White;

    public IBrush RowForeground => Owned
        ? new SolidColorBrush(Color.Parse("#146432"), 1.0)
        : new SolidColorBrush(Color.Parse("#282828"), 1.0);

    public FontWeight RowFontWeight => Owned ? FontWeight.SemiBold : FontWeight.Normal;

    // ── Wishlist ──────────────────────────────────────────────────────────
    private bool _isWishlist;
    public bool IsWishlist
    {
        get => _isWishlist;
        set { this.RaiseAndSetIfChanged(ref _isWishlist, value); this.RaisePropertyChanged(nameof(WishlistMark)); }
    }

    public string WishlistMark => _isWishlist ? "★" : "☆";

    private int _wishlistQty;
    public int WishlistQty
    {
        get => _wishlistQty;
        set { this.RaiseAndSetIfChanged(ref _wishlistQty, value); this.RaisePropertyChanged(nameof(WishlistQtyDecimal)); }
    }

    public decimal? WishlistQtyDecimal
    {
        get => _wishlistQty;
        set
        {
            // Clamped the same way as QuantityDecimal, so null or a negative value gives 0.
            var val = Math.Max(0, (int)(value ?? 0));
            if (_wishlistQty != val)
            {
                _wishlistQty = val;
                this.RaisePropertyChanged(nameof(WishlistQty));
                this.RaisePropertyChanged(nameof(WishlistQtyDecimal));
                // Setting qty > 0 implies wanting it; clearing to 0 also drops the want flag
                IsWishlist = val > 0;
            }
        }
    }

    public ReactiveCommand<Unit, Unit> ToggleWishlistCommand { get; set; } = null!;

    // Figures per single card of this unit.
    private int _figuresPerCard;
    public int FiguresPerCard
    {
        get => _figuresPerCard;
        set { this.RaiseAndSetIfChanged(ref _figuresPerCard, value); this.RaisePropertyChanged(nameof(FiguresPerCardDecimal)); this.RaisePropertyChanged(nameof(TotalFiguresOwned)); }
    }

    public decimal? FiguresPerCardDecimal
    {
        get => _figuresPerCard;
        set
        {
            // Clamped like the other decimal twins; for example, 4 figures with a Quantity of 3
            // makes TotalFiguresOwned 12.
            var val = Math.Max(0, (int)(value ?? 0));
            if (_figuresPerCard != val)
            {
                _figuresPerCard = val;
                this.RaisePropertyChanged(nameof(FiguresPerCard));
                this.RaisePropertyChanged(nameof(FiguresPerCardDecimal));
                this.RaisePropertyChanged(nameof(TotalFiguresOwned));
            }
        }
    }

    // Total figures owned = figures per card × number of cards owned.
    public int TotalFiguresOwned => FiguresPerCard * Quantity;

    /// <summary>
    /// The "set" and "allegiance" modes pick that field, and a blank value falls back to a
    /// placeholder. Any other mode uses the uppercased first letter of Name, or "#" when Name is
    /// empty, so "orc" groups under "O".
    /// </summary>
    public string GroupKey(string groupMode) => groupMode switch
    {
        "set" => string.IsNullOrEmpty(SetName) ? "Unknown Set" : SetName,
        "allegiance" => string.IsNullOrEmpty(Allegiance) ? "Unknown" : Allegiance,
        _ => Name.Length > 0 ? Name[0].ToString().ToUpper() : "#",
    };
}
