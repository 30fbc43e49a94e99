/*
 * Holds the candidate card names drawn from a raw bonding phrase, each of which can be confirmed,
 * and flags phrases that are categories or that are left unresolved.
 */
using System.Collections.Generic;

namespace HeroscapeCardManager.Models;

public class BondCandidate
{
    public string CardName { get; set; } = "";
    public bool Confirmed { get; set; } = true;
}

public class BondSuggestion
{
    public List<BondCandidate> Candidates { get; set; } = new();
    public bool IsCategory { get; set; }
    public string GroupLabel { get; set; } = "";
    public string RawPhrase { get; set; } = "";
    public bool Unresolved { get; set; }
}
