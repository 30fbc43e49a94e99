/*
 * Turns the owned cards from the database into a plain-text listing, one block per card, for use
 * as AI prompt context. The filters narrow the cards before a single materialization, and each
 * point value follows the saved Renegade setting.
 */
using System.Linq;
using System.Text;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services
{
    public static class AiContextBuilder
    {
        // Builds a compact text summary of the owned collection: stats and abilities.
        public static string BuildCollectionContext(bool includeCustoms, int tier)
        {
            var all = DatabaseService.GetAllCards()
                                     .Where(c => c.Owned);

            if (!includeCustoms)
                all = all.Where(c => !c.IsCustom);

            // Tier 1 or 2 keeps only that publisher; any other tier, such as 0, applies no
            // publisher filter.
            if (tier == 1)
                all = all.Where(c => c.Publisher == 1);
            else if (tier == 2)
                all = all.Where(c => c.Publisher == 2);

            // The filters compose lazily; materializing them once makes the header count match the
            // cards listed.
            var cards = all.ToList();
            bool renegade = AppSettings.Load().UseRenegadePoints;

            var sb = new StringBuilder();
            sb.AppendLine($"OWNED COLLECTION ({cards.Count} cards):");
            sb.AppendLine();

            foreach (var c in cards)
            {
                string customTag = c.IsCustom ? ", CUSTOM" : "";
                sb.AppendLine($"{c.Name} | {c.EffectivePoints(renegade)}pts | {c.Allegiance} | {c.UnitType} {c.CardClass} | {c.Species}/{c.Personality} | Size {c.Size} | Owned x{c.Quantity}{customTag}");
                sb.AppendLine($"  Stats: Life {c.Life}, Move {c.Move}, Range {c.Range}, Attack {c.Attack}, Defense {c.Defence}, Figures {c.FiguresPerCard}");
                // A null or empty Bonded list prints "none".
                sb.AppendLine($"  Bonds: {(c.Bonded != null && c.Bonded.Count > 0 ? string.Join(", ", c.Bonded) : "none")}");

                // Cards without abilities get no Abilities heading.
                if (c.Abilities != null && c.Abilities.Count > 0)
                {
                    sb.AppendLine("  Abilities:");
                    foreach (var a in c.Abilities)
                        sb.AppendLine($"    - {a.Name}: {a.Description}");
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
