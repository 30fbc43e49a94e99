/*
 * Full stored record for one card: stats, classification, ownership and wishlist counts, image
 * path, abilities and bonded names.
 */
using System.Collections.Generic;

namespace HeroscapeCardManager.Models;

public class CardData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Cost { get; set; }
    /// <summary>
    /// Nullable so that cards with no renegade value fall back to Cost in EffectivePoints.
    /// </summary>
    public int? RenegadePoints { get; set; }
    /// <summary>
    /// Renegade points are used only when requested and present. With Cost 90 and RenegadePoints
    /// null, the result is 90 even when useRenegade is true.
    /// </summary>
    public int EffectivePoints(bool useRenegade) => (useRenegade && RenegadePoints.HasValue) ? RenegadePoints.Value : Cost;
    public int Life { get; set; }
    public int Move { get; set; }
    public int Range { get; set; }
    public int Attack { get; set; }
    public int Defence { get; set; }
    public string Allegiance { get; set; } = "";
    public string SetName { get; set; } = "";
    public string UnitType { get; set; } = "";
    public string CardClass { get; set; } = "";
    public string Species { get; set; } = "";
    public string Personality { get; set; } = "";
    public string Size { get; set; } = "";
    public bool Owned { get; set; }
    public int Quantity { get; set; }
    public bool IsCustom { get; set; } = false;
    public int Publisher { get; set; } = 0;
    public bool IsWishlist { get; set; } = false;
    public int WishlistQty { get; set; } = 0;
    public string ImagePath { get; set; } = "";
    public List<AbilityData> Abilities { get; set; } = new();
    public List<string> Bonded { get; set; } = new();
    public int FiguresPerCard { get; set; }
}
