/*
 * Turns bond phrases read by OCR from a scanned card into bond suggestions for review. Named bonds
 * are looked up by card name, and category bonds by attribute filters, both against the card
 * database, with the scanned card itself left out of the matches. A named bond, or a category bond
 * that has filters, yields exactly one suggestion. When nothing matches, that suggestion is marked
 * unresolved with no candidates, so the raw phrase is kept for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeroscapeCardManager.Services
{
    public static class BondResolutionService
    {
        /// <summary>
        /// Converts raw OCR-extracted bonds into BondSuggestion objects.
        /// </summary>
        public static List<Models.BondSuggestion> ResolveBonds(List<OcrBond> ocrBonds, string scannedCardName)
        {
            // Bonds with a blank kind, or a kind other than named or category (compared ignoring
            // case), produce no suggestion; the output keeps the input order.
            var suggestions = new List<Models.BondSuggestion>();

            foreach (var bond in ocrBonds)
            {
                if (string.IsNullOrWhiteSpace(bond.Kind))
                    continue;

                if (bond.Kind.Equals("named", StringComparison.OrdinalIgnoreCase))
                {
                    ResolveNamedBond(bond, scannedCardName, suggestions);
                }
                else if (bond.Kind.Equals("category", StringComparison.OrdinalIgnoreCase))
                {
                    ResolveCategoryBond(bond, scannedCardName, suggestions);
                }
            }

            return suggestions;
        }

        private static void ResolveNamedBond(OcrBond bond, string scannedCardName, List<Models.BondSuggestion> suggestions)
        {
            if (string.IsNullOrWhiteSpace(bond.CardName))
                return;

            // Loads the full card list for every named bond. The name match trims both sides and
            // ignores case, while the self-exclusion compares untrimmed names.
            var allCards = DatabaseService.GetAllCards();
            var matchedCard = allCards.FirstOrDefault(c =>
                string.Equals(c.Name.Trim(), bond.CardName.Trim(), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(c.Name, scannedCardName, StringComparison.OrdinalIgnoreCase));

            if (matchedCard != null)
            {
                // A single match becomes one candidate that is already confirmed.
                suggestions.Add(new Models.BondSuggestion
                {
                    GroupLabel = matchedCard.Name,
                    IsCategory = false,
                    RawPhrase = bond.Raw,
                    Candidates = new List<Models.BondCandidate>
                    {
                        new Models.BondCandidate { CardName = matchedCard.Name, Confirmed = true }
                    },
                    Unresolved = false
                });
            }
            else
            {
                // An unmatched name still yields a suggestion with an empty label and no
                // candidates, keeping the raw phrase.
                suggestions.Add(new Models.BondSuggestion
                {
                    GroupLabel = "",
                    IsCategory = false,
                    RawPhrase = bond.Raw,
                    Candidates = new List<Models.BondCandidate>(),
                    Unresolved = true
                });
            }
        }

        private static void ResolveCategoryBond(OcrBond bond, string scannedCardName, List<Models.BondSuggestion> suggestions)
        {
            // A category bond without filters is dropped with no suggestion at all, unlike a named
            // bond with no match.
            if (bond.Filters == null)
                return;

            var matchedCards = DatabaseService.GetCardsByCategory(
                bond.Filters.Allegiance,
                bond.Filters.Class,
                bond.Filters.Species,
                bond.Filters.UnitTypeContains,
                bond.Filters.Personality);

            // The category lookup returns card names, so the scanned card is removed by name,
            // ignoring case.
            matchedCards = matchedCards.Where(c =>
                !string.Equals(c, scannedCardName, StringComparison.OrdinalIgnoreCase)).ToList();

            if (matchedCards.Count > 0)
            {
                // Every matched card starts confirmed, and the raw phrase doubles as the group
                // label.
                suggestions.Add(new Models.BondSuggestion
                {
                    GroupLabel = bond.Raw,
                    IsCategory = true,
                    RawPhrase = bond.Raw,
                    Candidates = matchedCards.Select(c => new Models.BondCandidate { CardName = c, Confirmed = true }).ToList(),
                    Unresolved = false
                });
            }
            else
            {
                suggestions.Add(new Models.BondSuggestion
                {
                    GroupLabel = "",
                    IsCategory = true,
                    RawPhrase = bond.Raw,
                    Candidates = new List<Models.BondCandidate>(),
                    Unresolved = true
                });
            }
        }
    }
}
