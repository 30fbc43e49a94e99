/*
 * Builds a random army that meets the user's constraints. It first filters the card database into
 * a pool, then checks up front that the pool can meet the hero and bonding requirements, then runs
 * many independent randomized build attempts. Each attempt places bonding heroes with a partner
 * squad, tops up to the hero minimum, fills with shuffled card copies until the points land inside
 * the tolerance band, and finally rechecks every rule. Valid attempts compete on closeness to the
 * point target; if none succeed, the most frequent failure code becomes the message. The only
 * shared state is the static random generator used for every shuffle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services;

public static class ArmyGeneratorService
{
    /// <summary>
    /// Shared by every call and used for all shuffles in AttemptBuild.
    /// </summary>
    private static readonly Random _rng = new();
    /// <summary>
    /// Number of randomized attempts per Generate call; every attempt runs even after a valid army
    /// is found, so more attempts cost more time but give more candidates to pick the closest total
    /// from.
    /// </summary>
    private const int MaxAttempts = 300;

    public static GeneratedArmy Generate(ArmyConstraints constraints)
    {
        var result = new GeneratedArmy();
        var pool = BuildPool(constraints);

        // An empty pool returns before validation, so the user sees a filter problem rather than a
        // hero-count message.
        if (pool.Count == 0)
        {
            result.IsValid = false;
            result.Summary = "No cards available matching your filters.";
            return result;
        }

        var earlyErr = ValidateConstraints(constraints, pool);
        if (earlyErr != null)
        {
            result.IsValid = false;
            result.Summary = earlyErr;
            return result;
        }

        var valid = new List<GeneratedArmy>();
        var failureReasons = new Dictionary<string, int>();

        // Tolerance is a fraction of the target: a target of 500 with tolerance 0.1 gives an
        // accepted band of 450 to 550 points, inclusive at both ends as checked in AttemptBuild.
        var ptsMin = constraints.PointsTarget * (1.0 - constraints.PointsTolerance);
        var ptsMax = constraints.PointsTarget * (1.0 + constraints.PointsTolerance);

        for (int a = 0; a < MaxAttempts; a++)
        {
            var attempt = AttemptBuild(constraints, pool, ptsMin, ptsMax, out var failureReason);
            if (attempt.IsValid)
                valid.Add(attempt);
            else if (failureReason != null)
            {
                // Tallies how often each failure code occurred across the attempts.
                if (!failureReasons.ContainsKey(failureReason)) failureReasons[failureReason] = 0;
                failureReasons[failureReason]++;
            }
        }

        if (valid.Count > 0)
        {
            // OrderBy is stable, so among armies equally close to the target the earliest valid
            // attempt wins; for example, 495 and 505 both score 5 against a target of 500.
            result = valid.OrderBy(a => Math.Abs(a.TotalPoints - constraints.PointsTarget)).First();
        }
        else
        {
            // Picks the failure code that occurred most often; an empty tally yields a default
            // pair with a null key, which falls back to "unknown" and so to the generic message.
            var topReason = failureReasons.OrderByDescending(x => x.Value).FirstOrDefault().Key ?? "unknown";
            result.IsValid = false;
            result.Summary = FormatInfeasibilityMessage(constraints, topReason);
        }

        return result;
    }

    /// <summary>
    /// Keeps only cards that pass every filter; name, allegiance, species and set matches ignore
    /// case, and an empty allegiance, species or set list means no filtering on that field.
    /// </summary>
    private static List<CardData> BuildPool(ArmyConstraints c)
    {
        var allCards = DatabaseService.GetAllCards();
        var pool = new List<CardData>();
        var excludedSet = new HashSet<string>(c.ExcludedCardNames, StringComparer.OrdinalIgnoreCase);
        var allegSet  = c.Allegiances.Count  > 0 ? new HashSet<string>(c.Allegiances,  StringComparer.OrdinalIgnoreCase) : null;
        var specSet   = c.Species.Count      > 0 ? new HashSet<string>(c.Species,      StringComparer.OrdinalIgnoreCase) : null;
        var setSet    = c.SelectedSets.Count > 0 ? new HashSet<string>(c.SelectedSets, StringComparer.OrdinalIgnoreCase) : null;

        foreach (var card in allCards)
        {
            // Unless unowned cards are allowed, a card must both be marked owned and have a
            // nonzero quantity, because the quantity later becomes its copy cap.
            if (!c.AllowUnowned && !card.Owned) continue;
            if (!c.AllowUnowned && card.Quantity == 0) continue;
            if (c.ExcludeCustoms && card.IsCustom) continue;
            if (excludedSet.Contains(card.Name)) continue;
            if (allegSet != null && !allegSet.Contains(card.Allegiance)) continue;
            if (specSet  != null && !specSet.Contains(card.Species)) continue;

            var publisher = SetWaveData.GetPublisher(card.SetName);
            // Only the exact values "Classic" and "Renegade" restrict by publisher; any other
            // filter value keeps cards from both publishers.
            if (c.PublisherFilter == "Classic"  && publisher == "Renegade") continue;
            if (c.PublisherFilter == "Renegade" && publisher == "Classic")  continue;

            // The set mode matters only when some sets are selected: it either keeps only those
            // sets or drops them.
            if (setSet != null)
            {
                bool inList = setSet.Contains(card.SetName);
                if (c.SetMode == SetFilterMode.IncludeOnlySelected && !inList) continue;
                if (c.SetMode == SetFilterMode.ExcludeSelected     && inList)  continue;
            }

            pool.Add(card);
        }
        return pool;
    }

    /// <summary>
    /// Unit type is matched by case-insensitive substring, so a type string containing both
    /// "Unique" and "Hero" makes both IsHero and IsUnique true.
    /// </summary>
    private static bool IsHero(CardData card)
        => card.UnitType.Contains("Hero", StringComparison.OrdinalIgnoreCase);

    private static bool IsSquad(CardData card)
        => card.UnitType.Contains("Squad", StringComparison.OrdinalIgnoreCase);

    private static bool IsUnique(CardData card)
        => card.UnitType.Contains("Unique", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bond counts in either direction, whether the hero names the squad or the squad names the
    /// hero. Only squads already in the army are considered, so this stays false until a partner
    /// squad has been placed.
    /// </summary>
    private static bool BondsWithSquad(CardData hero, List<CardData> army)
    {
        if (hero.Bonded.Count == 0) return false;
        foreach (var a in army)
        {
            if (!IsSquad(a)) continue;
            if (hero.Bonded.Contains(a.Name, StringComparer.OrdinalIgnoreCase) ||
                a.Bonded.Contains(hero.Name, StringComparer.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// With unowned cards allowed, unique cards cap at 1 copy and all others at 3; otherwise the
    /// cap is the owned quantity, which does not by itself hold unique cards to one copy.
    /// </summary>
    private static int CopyCap(CardData card, ArmyConstraints constraints)
    {
        if (constraints.AllowUnowned)
            return IsUnique(card) ? 1 : 3;
        return card.Quantity;
    }

    /// <summary>
    /// Returns an error message for constraints the pool cannot meet, or null to proceed. For
    /// AtLeast the hero minimum is the larger of the hero and bonding counts: 2 heroes with 3
    /// bonding heroes requires 3 distinct hero cards in the pool.
    /// </summary>
    private static string? ValidateConstraints(ArmyConstraints c, List<CardData> pool)
    {
        var heroCards = pool.Where(IsHero).ToList();

        int minHeroes = c.HeroMode switch
        {
            HeroCountMode.AtLeast => Math.Max(c.HeroCount, c.BondingHeroCount),
            HeroCountMode.Exactly => c.HeroCount,
            HeroCountMode.AtMost  => 0,
            _ => 0,
        };

        // Under Exactly or AtMost the hero count acts as a ceiling, so asking for more bonding
        // heroes than that can never be met.
        if ((c.HeroMode == HeroCountMode.Exactly || c.HeroMode == HeroCountMode.AtMost) &&
            c.BondingHeroCount > c.HeroCount)
            return $"Bonding heroes ({c.BondingHeroCount}) can't exceed total heroes ({c.HeroCount}).";

        // Counts distinct hero cards in the pool, not available copies.
        if (heroCards.Count < minHeroes)
            return $"Only {heroCards.Count} heroes available within your filters; need {minHeroes}.";

        // Counts heroes that have at least one bonded squad in the pool; two heroes sharing the
        // same squad each count, so passing here does not guarantee that an attempt can place them
        // all.
        if (c.BondingHeroCount > 0)
        {
            int bondingPairs = 0;
            foreach (var hero in heroCards)
            {
                bool hasSquadPartner = false;
                foreach (var q in pool)
                {
                    if (!IsSquad(q)) continue;
                    if (hero.Bonded.Contains(q.Name, StringComparer.OrdinalIgnoreCase) ||
                        q.Bonded.Contains(hero.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        hasSquadPartner = true;
                        break;
                    }
                }
                if (hasSquadPartner) bondingPairs++;
            }
            if (bondingPairs < c.BondingHeroCount)
                return $"Not enough hero+squad bonding pairs available within your filters.";
        }

        return null;
    }

    /// <summary>
    /// Makes one randomized build in three phases and returns an invalid army with failureReason
    /// set at the first broken rule; failureReason stays null only for a valid result. Partial
    /// totals are still reported on failure.
    /// </summary>
    private static GeneratedArmy AttemptBuild(
        ArmyConstraints c,
        List<CardData> pool,
        double ptsMin,
        double ptsMax,
        out string? failureReason)
    {
        failureReason = null;

        var army = new List<CardData>();
        // Copies placed so far, keyed by card Id; every copy-limit check in the three phases reads
        // and updates this.
        var cardCopies = new Dictionary<int, int>();
        int totalPts = 0, totalFigs = 0, heroCount = 0, bondingCount = 0;

        int CopyLimitFor(CardData card) => CopyCap(card, c);
        int CardPts(CardData card) => card.EffectivePoints(c.UseRenegadePoints);
        // A FigureLimit of zero or less means there is no figure limit.
        int figLimit = c.FigureLimit > 0 ? c.FigureLimit : int.MaxValue;

        // Each category is shuffled per attempt by sorting on random keys, which is what makes the
        // attempts differ from one another.
        var heroes  = pool.Where(IsHero).OrderBy(_ => _rng.Next()).ToList();
        var squads  = pool.Where(IsSquad).OrderBy(_ => _rng.Next()).ToList();
        var others  = pool.Where(c => !IsHero(c) && !IsSquad(c)).OrderBy(_ => _rng.Next()).ToList();

        int HeroMinimum() => c.HeroMode switch
        {
            HeroCountMode.AtLeast => Math.Max(c.HeroCount, c.BondingHeroCount),
            HeroCountMode.Exactly => c.HeroCount,
            HeroCountMode.AtMost  => 0,
            _ => 0,
        };

        // Bonding phase: only heroes with a bonded squad in the pool are candidates, and each
        // placed hero must bring a partner squad.
        if (c.BondingHeroCount > 0)
        {
            var bondingHeroes = heroes.Where(h =>
            {
                foreach (var s in squads)
                    if (h.Bonded.Contains(s.Name, StringComparer.OrdinalIgnoreCase) ||
                        s.Bonded.Contains(h.Name, StringComparer.OrdinalIgnoreCase)) return true;
                return false;
            }).ToList();

            int placed = 0;
            foreach (var hero in bondingHeroes)
            {
                // Stops once the requested number of bonding heroes is placed.
                if (placed >= c.BondingHeroCount) break;

                int heroLimit = CopyLimitFor(hero);
                if (cardCopies.TryGetValue(hero.Id, out var hc) && hc >= heroLimit) continue;

                int pts = CardPts(hero);
                int figs = hero.FiguresPerCard;

                // A hero that would break the point ceiling or the figure limit is skipped, and
                // the next candidate bonding hero is tried.
                if (totalPts + pts > ptsMax) continue;
                if (totalFigs + figs > figLimit) continue;

                army.Add(hero);
                cardCopies[hero.Id] = cardCopies.TryGetValue(hero.Id, out var h) ? h + 1 : 1;
                totalPts += pts; totalFigs += figs; heroCount++;

                bool squadPlaced = false;
                // Takes the first bonded squad, in shuffled order, that still has a copy free and
                // fits within the point and figure ceilings.
                foreach (var partner in squads)
                {
                    if (!hero.Bonded.Contains(partner.Name, StringComparer.OrdinalIgnoreCase) &&
                        !partner.Bonded.Contains(hero.Name, StringComparer.OrdinalIgnoreCase)) continue;

                    int squadPts  = CardPts(partner);
                    int squadFigs = partner.FiguresPerCard;
                    int squadLimit = CopyLimitFor(partner);
                    int squadCopyCount = cardCopies.TryGetValue(partner.Id, out var scc) ? scc : 0;
                    if (squadCopyCount < squadLimit &&
                        totalPts + squadPts <= ptsMax &&
                        totalFigs + squadFigs <= figLimit)
                    {
                        army.Add(partner);
                        cardCopies[partner.Id] = squadCopyCount + 1;
                        totalPts += squadPts; totalFigs += squadFigs;
                        squadPlaced = true;
                        break;
                    }
                }
                // A hero placed without a squad ends the whole attempt with "bonding"; that hero
                // stays counted in the partial totals returned.
                if (!squadPlaced)
                {
                    failureReason = "bonding";
                    return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
                }

                // Always true once a partner has been placed, so bondingCount tracks the placed
                // pairs.
                if (BondsWithSquad(hero, army)) bondingCount++;
                placed++;
            }
        }

        // Hero phase: tops up heroes to the minimum, counting bonding heroes already placed; under
        // AtMost the minimum is zero, so this phase adds none.
        int heroesNeeded = HeroMinimum();
        var basicHeroes = heroes.Where(h =>
        {
            if (army.Contains(h)) return false;
            return true;
        }).OrderBy(_ => _rng.Next()).ToList();

        // Each pass adds the first hero in the shuffled list that fits and removes it, so this
        // phase adds at most one copy of each hero; the loop ends early when no remaining hero
        // fits.
        while (heroCount < heroesNeeded && basicHeroes.Count > 0)
        {
            bool added = false;
            for (int i = 0; i < basicHeroes.Count; i++)
            {
                var hero = basicHeroes[i];
                int limit = CopyLimitFor(hero);
                if (!cardCopies.TryGetValue(hero.Id, out var hc)) hc = 0;
                if (hc >= limit) continue;

                int pts  = CardPts(hero);
                int figs = hero.FiguresPerCard;
                if (totalPts + pts > ptsMax) continue;
                if (totalFigs + figs > figLimit) continue;

                army.Add(hero);
                cardCopies[hero.Id] = hc + 1;
                totalPts += pts; totalFigs += figs; heroCount++;
                // A hero added here counts as bonding only if a squad placed in the bonding phase
                // already bonds with it.
                if (BondsWithSquad(hero, army)) bondingCount++;
                basicHeroes.RemoveAt(i);
                added = true;
                break;
            }
            if (!added) break;
        }

        if (heroCount < heroesNeeded)
        {
            failureReason = "heroes";
            return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
        }

        // Fill candidates are each card repeated up to its copy cap. Squads are tried first, then
        // other units, then heroes, with each group shuffled on its own.
        var fillPool = new List<CardData>();
        fillPool.AddRange(squads.SelectMany(s => Enumerable.Repeat(s, CopyLimitFor(s))).OrderBy(_ => _rng.Next()));
        fillPool.AddRange(others.SelectMany(o => Enumerable.Repeat(o, CopyLimitFor(o))).OrderBy(_ => _rng.Next()));
        fillPool.AddRange(heroes.SelectMany(h => Enumerable.Repeat(h, CopyLimitFor(h))).OrderBy(_ => _rng.Next()));

        foreach (var card in fillPool)
        {
            // Stops as soon as the total is inside the band, so the fill adds only what is needed
            // to reach ptsMin: with a band of 450 to 550, a total of 460 ends the fill.
            if (totalPts >= ptsMin && totalPts <= ptsMax) break;
            // Heroes are not added past HeroCount under AtMost or Exactly; under AtLeast, extra
            // heroes are allowed.
            if (c.HeroMode == HeroCountMode.AtMost && IsHero(card) && heroCount >= c.HeroCount) continue;
            if (c.HeroMode == HeroCountMode.Exactly && IsHero(card) && heroCount >= c.HeroCount) continue;

            // Unique cards are held to one copy here even when the owned quantity is higher.
            int limit = IsUnique(card) ? 1 : CopyLimitFor(card);
            if (!cardCopies.TryGetValue(card.Id, out var cp)) cp = 0;
            if (cp >= limit) continue;

            int pts  = CardPts(card);
            int figs = card.FiguresPerCard;
            // For example, at 520 points with a ceiling of 550, a 40-point card is skipped, while
            // smaller cards later in the list may still fit.
            if (totalPts + pts > ptsMax) continue;
            if (totalFigs + figs > figLimit) continue;

            army.Add(card);
            cardCopies[card.Id] = cp + 1;
            totalPts += pts; totalFigs += figs;
            if (IsHero(card)) heroCount++;
        }

        // Final checks run in a fixed order, and the first one that fails sets the reported
        // failure code.
        if (totalPts < ptsMin || totalPts > ptsMax)
        {
            failureReason = totalPts < ptsMin ? "points-low" : "points-high";
            return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
        }
        if (c.FigureLimit > 0 && totalFigs > c.FigureLimit)
        {
            failureReason = "figures";
            return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
        }
        // Exactly can still miss when too few heroes fit. AtLeast is checked against HeroCount
        // alone here, because the bonding count is checked next.
        if (c.HeroMode == HeroCountMode.Exactly && heroCount != c.HeroCount)
        {
            failureReason = "heroes";
            return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
        }
        if (c.HeroMode == HeroCountMode.AtLeast && heroCount < c.HeroCount)
        {
            failureReason = "heroes";
            return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
        }
        if (bondingCount < c.BondingHeroCount)
        {
            failureReason = "bonding";
            return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
        }
        // Rechecks each card's copies against its cap, finding the card in the army by Id.
        foreach (var (cardId, copies) in cardCopies)
        {
            var card = army.FirstOrDefault(c => c.Id == cardId);
            if (card == null) continue;
            int limit = CopyCap(card, c);
            if (copies > limit)
            {
                failureReason = "copy-cap";
                return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
            }
        }

        // The bonding and hero phases use the plain copy cap, so a unique card can receive more
        // than one copy there; this check catches it.
        foreach (var (cardId, copies) in cardCopies)
        {
            var card = army.FirstOrDefault(c => c.Id == cardId);
            if (card == null || !IsUnique(card)) continue;
            if (copies > 1)
            {
                failureReason = "unique";
                return new GeneratedArmy { IsValid = false, TotalPoints = totalPts, TotalFigures = totalFigs, HeroCount = heroCount };
            }
        }

        // Reported to the user for the chosen army, with the bonding count added only when bonding
        // heroes were requested.
        var summary = $"{totalPts} pts  ·  {totalFigs} figures  ·  {heroCount} heroes";
        if (c.BondingHeroCount > 0) summary += $" ({bondingCount} bonding)";

        return new GeneratedArmy
        {
            Cards       = army,
            TotalPoints = totalPts,
            TotalFigures = totalFigs,
            HeroCount   = heroCount,
            IsValid     = true,
            Summary     = summary
        };
    }

    /// <summary>
    /// Maps a failure code to a user message; codes without a case, such as "copy-cap", "unique"
    /// and "unknown", get the generic text.
    /// </summary>
    private static string FormatInfeasibilityMessage(ArmyConstraints c, string? reason)
    {
        return reason switch
        {
            "points-low"      => $"No valid army: couldn't reach {c.PointsTarget} pts within other constraints.",
            "points-high"     => $"No valid army: exceeds {c.PointsTarget} pts within other constraints.",
            "figures"         => c.FigureLimit > 0
                                     ? $"No valid army: couldn't stay within {c.FigureLimit} figures."
                                     : $"No valid army: figure limit exceeded.",
            "bonding"         => $"No valid army: couldn't place all {c.BondingHeroCount} bonding heroes with their squads.",
            "heroes"          => $"No valid army: couldn't satisfy hero count requirement ({c.HeroMode}: {c.HeroCount}).",
            _               => "No valid army could be built with your constraints.",
        };
    }
}
