/*
 * Loads every card from the active SQLite database into memory and wires reactive subscriptions on
 * each card so that edits are written back as they happen. It also builds the filtered, sorted and
 * optionally grouped list that the view shows. The search, group and filter setters all lead into
 * ApplyFilters, and edits lead into UpdateStats and the SaveButtonText notification. The shared
 * _bulkUpdate flag lets ToggleAll do one bulk SQL write and then change every card in memory
 * without the subscriptions issuing per-card writes. Save, save-as, export and import (view, merge
 * or replace) go through DatabaseService and the dialog delegates the window supplies; the paths
 * that switch, merge into or replace the database end by calling LoadCards, which rebuilds the
 * cards and their subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using Microsoft.Data.Sqlite;
using ReactiveUI;

namespace HeroscapeCardManager.ViewModels;

public class CollectionViewModel : ReactiveObject
{
    /// <summary>
    /// Master list of every loaded card, in the name order of the load query. Filtering never
    /// changes it: LoadCards clears and refills this same instance, and only DeleteCardAsync
    /// removes items between loads.
    /// </summary>
    private List<CollectionCardItem> _allCards = [];
    /// <summary>
    /// The list the view binds to. ApplyFilters replaces it wholesale, and in set or allegiance
    /// grouping it also holds header items that have no database row.
    /// </summary>
    private List<CollectionCardItem> _displayCards = [];
    /// <summary>
    /// Names offered by the search box. LoadCards replaces it with a new sorted collection on every
    /// load.
    /// </summary>
    private ObservableCollection<string> _allCardNames = [];
    /// <summary>
    /// Holds every subscription created by WireCard. Clearing a CompositeDisposable disposes its
    /// contents, so LoadCards can stop the old items from writing before it builds new ones.
    /// </summary>
    private readonly CompositeDisposable _cardSubs = new();

    // ---------------------------------------------------------------
    // Bulk-update guard flag
    // Set to true while programmatically mutating card properties so
    // the per-card Observable subscriptions do NOT fire individual
    // 'UPDATE cards SET …' statements.  The caller is responsible for
    // a single bulk DB write after clearing the flag.
    // ---------------------------------------------------------------
    private bool _bulkUpdate = false;

    // ----------------------------------------------------------------
    // Display
    // ----------------------------------------------------------------
    public List<CollectionCardItem> DisplayCards
    {
        get => _displayCards;
        // ApplyFilters always passes in a newly built list, so the reference differs and a change
        // notification is raised on every call, even when the contents are the same.
        private set => this.RaiseAndSetIfChanged(ref _displayCards, value);
    }

    public ObservableCollection<string> AllCardNames
    {
        get => _allCardNames;
        // Replaced rather than mutated, so the binding sees a new collection after each load.
        private set => this.RaiseAndSetIfChanged(ref _allCardNames, value);
    }

    // ----------------------------------------------------------------
    // Search
    // ----------------------------------------------------------------
    private string _selectedSearchItem = null!;
    public string SelectedSearchItem
    {
        get => _selectedSearchItem;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSearchItem, value);
            // A null selection only stores the value and leaves SearchText and the displayed list
            // as they were.
            if (value != null)
            {
                // SearchText's setter runs ApplyFilters, and the next line runs it again, so
                // choosing an item filters twice with the same inputs.
                SearchText = value; // triggers ApplyFilters
                ApplyFilters();
            }
        }
    }

    // ----------------------------------------------------------------
    // Filter / group
    // ----------------------------------------------------------------
    private string _groupMode = "az";
    /// <summary>
    /// Handled values are "set", "allegiance", "custom" and "wishlist". The default "az", or any
    /// other value, gives a plain name sort with no headers.
    /// </summary>
    public string GroupMode
    {
        get => _groupMode;
        set
        {
            this.RaiseAndSetIfChanged(ref _groupMode, value);
            // Every assignment rebuilds DisplayCards, even an unchanged one, because only the
            // notification is conditional. "custom" and "wishlist" also filter the cards, not just
            // order them.
            ApplyFilters();
        }
    }

    private string _filterMode = "all";
    /// <summary>
    /// Handled values are "owned" and "missing"; "all", or any other value, keeps every card. The
    /// filter is ignored while search text is non-blank or while GroupMode is "custom" or
    /// "wishlist".
    /// </summary>
    public string FilterMode
    {
        get => _filterMode;
        set
        {
            this.RaiseAndSetIfChanged(ref _filterMode, value);
            ApplyFilters();
        }
    }

    private string _searchText = "";
    /// <summary>
    /// Non-blank text takes priority over both group-based filtering and FilterMode; blank or
    /// whitespace-only text turns searching off.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            this.RaiseAndSetIfChanged(ref _searchText, value);
            // Runs on every assignment, including one that stores the same text again.
            ApplyFilters();
        }
    }

    // ----------------------------------------------------------------
    // Stats
    // ----------------------------------------------------------------
    private int _totalCards;
    private int _ownedCards;
    private int _missingCards;
    private int _customCards;

    /// <summary>
    /// Set only by UpdateStats from _allCards, never from the filtered list, so the counts ignore
    /// search and filters.
    /// </summary>
    public int TotalCards { get => _totalCards; private set => this.RaiseAndSetIfChanged(ref _totalCards, value); }
    public int OwnedCards { get => _ownedCards; private set => this.RaiseAndSetIfChanged(ref _ownedCards, value); }
    public int MissingCards { get => _missingCards; private set => this.RaiseAndSetIfChanged(ref _missingCards, value); }
    public int CustomCards { get => _customCards; private set => this.RaiseAndSetIfChanged(ref _customCards, value); }

    private string _ownedDisplay = "0";
    /// <summary>
    /// Text form of the owned count with a percentage, e.g. "37 (74%)". It is just the count when
    /// there are no cards.
    /// </summary>
    public string OwnedDisplay { get => _ownedDisplay; private set => this.RaiseAndSetIfChanged(ref _ownedDisplay, value); }

    private string _toggleAllLabel = "Tick All";
    /// <summary>
    /// Names what ToggleAll will do next: "Untick All" when every card is owned, otherwise "Tick
    /// All".
    /// </summary>
    public string ToggleAllLabel { get => _toggleAllLabel; private set => this.RaiseAndSetIfChanged(ref _toggleAllLabel, value); }

    // External database support
    public bool IsExternalDatabase => DatabaseService.IsExternalDatabase;
    /// <summary>
    /// These computed members read DatabaseService on each access and raise no notifications of
    /// their own, so the methods that switch databases raise them by name to make bindings read
    /// them again.
    /// </summary>
    public string ExternalDatabaseBanner => $"⚠  Viewing external database: {DatabaseService.ActiveDatabaseName}";
    public string ActiveDatabaseLabel => DatabaseService.ActivePackageName == null
        ? "DB: My Collection"
        : $"Package: {DatabaseService.ActivePackageName}";
    /// <summary>
    /// The asterisk reflects DatabaseService.HasSessionChanges. The edit subscriptions, UpdateStats
    /// and Save raise this name after writing.
    /// </summary>
    public string SaveButtonText => DatabaseService.HasSessionChanges ? "💾 Save *" : "💾 Save";

    // ----------------------------------------------------------------
    // Dialog delegates — wired by the Window
    // ----------------------------------------------------------------
    public Func<string, string, Task<bool>> ConfirmAsync { get; set; } = null!;
    /// <summary>
    /// All five delegates stay null until the window assigns them. The constructor's LoadCards runs
    /// before that, so a load failure during construction shows no message, because ShowMessage is
    /// invoked through ?. there.
    /// </summary>
    public Func<string, string, Task> ShowMessage { get; set; } = null!;
    /// <summary>
    /// Called with a title, a filter string and a suggested file name. A null result means the user
    /// cancelled, and callers return.
    /// </summary>
    public Func<string, string, string, Task<string?>> SaveFileAsync { get; set; } = null!;
    public Func<string, string, Task<string?>> OpenFileAsync { get; set; } = null!;
    /// <summary>
    /// The returned string picks the import path: "view" and "merge" are recognised, null or
    /// "cancel" aborts, and any other value leads to the replace path.
    /// </summary>
    public Func<string, string, Task<string?>> ImportChoiceAsync { get; set; } = null!;

    // Commands
    public ReactiveCommand<Unit, Unit> ToggleAllCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }
    public ReactiveCommand<Unit, Unit> ReturnToMyDatabaseCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportPackageCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportPackageCommand { get; }
    public ReactiveCommand<CollectionCardItem, Unit> DeleteCardCommand { get; }
    public ReactiveCommand<CollectionCardItem, Unit> ToggleCustomCommand { get; }
    /// <summary>
    /// Raised after the data source is switched, once the cards have been reloaded from it.
    /// </summary>
    public event Action? OnExternalDatabaseChanged;
    /// <summary>
    /// Invoked after a delete, merge or replace has changed the data, so other views can refresh.
    /// </summary>
    public Action? OnDataChanged { get; set; }

    /// <summary>
    /// The commands exist before LoadCards runs, and the cards are loaded before the window has
    /// wired any dialog delegate.
    /// </summary>
    public CollectionViewModel()
    {
        ToggleAllCommand = ReactiveCommand.Create(ToggleAll);
        SaveCommand = ReactiveCommand.CreateFromTask(Save);
        SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAs);
        ReturnToMyDatabaseCommand = ReactiveCommand.Create(ReturnToMyDatabase);
        ExportPackageCommand = ReactiveCommand.CreateFromTask(ExportPackage);
        ImportPackageCommand = ReactiveCommand.CreateFromTask(ImportPackage);
        DeleteCardCommand = ReactiveCommand.CreateFromTask<CollectionCardItem>(DeleteCardAsync);
        ToggleCustomCommand = ReactiveCommand.Create<CollectionCardItem>(ToggleCustom);
        LoadCards();
    }

    // ----------------------------------------------------------------
    // Load + wire reactive subscriptions
    // ----------------------------------------------------------------
    public void LoadCards()
    {
        Console.WriteLine($"[LoadCards] SessionDbPath='{DatabaseService.SessionDbPath}'");
        // Disposing the old subscriptions first means the card items being discarded can no longer
        // trigger database writes.
        _cardSubs.Clear();
        _allCards.Clear();

        // If anything here throws, the cards read before the failure remain in the list and are
        // still wired and shown below.
        try
        {
            using var conn = DatabaseService.GetConnection();
            using var cmd = new SqliteCommand("SELECT * FROM cards ORDER BY name ASC", conn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The item is fully set up before WireCard subscribes, so these values trigger no
                // saves. NULL owned or custom reads as false, NULL quantity as 0, and NULL
                // figures_per_card as 1. Wishlist state comes from WishlistStore, keyed by card
                // name, not from the database.
                _allCards.Add(new CollectionCardItem
                {
                    Id = Convert.ToInt32(r["id"]),
                    Name = r["name"]?.ToString() ?? "",
                    Allegiance = r["allegiance"]?.ToString() ?? "",
                    SetName = r["set_name"]?.ToString() ?? "",
                    Owned = !(r["owned"] is DBNull) && Convert.ToInt32(r["owned"]) == 1,
                    Quantity = r["quantity"] is DBNull ? 0 : Convert.ToInt32(r["quantity"]),
                    IsCustom = !(r["custom"] is DBNull) && Convert.ToInt32(r["custom"]) == 1,
                    IsWishlist = WishlistStore.IsWishlisted(r["name"]?.ToString() ?? ""),
                    WishlistQty = WishlistStore.GetQty(r["name"]?.ToString() ?? ""),
                    FiguresPerCard = r["figures_per_card"] is DBNull ? 1 : Convert.ToInt32(r["figures_per_card"])
                });
            }

            // Load bonding relationships for all cards
            using var bCmd = new SqliteCommand(
                @"SELECT ca.id AS id_a, cb.name AS name_b
              FROM bonding b
              JOIN cards ca ON b.card_id_a = ca.id
              JOIN cards cb ON b.card_id_b = cb.id
              UNION ALL
              SELECT cb.id, ca.name
              FROM bonding b
              JOIN cards ca ON b.card_id_a = ca.id
              JOIN cards cb ON b.card_id_b = cb.id", conn);
            // The UNION ALL returns each bonding row once from each side, so both cards of a pair
            // list each other. For example, a row linking ids 3 and 7 gives id 3 mapped to card
            // 7's name and id 7 mapped to card 3's name.
            using var bReader = bCmd.ExecuteReader();
            var bondMap = new Dictionary<int, List<string>>();
            while (bReader.Read())
            {
                int cardId = Convert.ToInt32(bReader["id_a"]);
                string bondedName = bReader["name_b"].ToString()!;
                if (!bondMap.ContainsKey(cardId)) bondMap[cardId] = [];
                // Each bonded name is kept only once per card, even when several bonding rows join
                // the same two cards.
                if (!bondMap[cardId].Contains(bondedName)) bondMap[cardId].Add(bondedName);
            }
            foreach (var card in _allCards)
            {
                // Cards with no bonding rows keep whatever default Bonded value the item type
                // gives them.
                if (bondMap.TryGetValue(card.Id, out var bonded))
                    card.Bonded = bonded;
            }
        }
        catch (Exception ex) { ShowMessage?.Invoke($"Couldn't load the cards: {ex.Message}", "Error"); }

        // Wire each card with subscriptions
        foreach (var card in _allCards)
        {
            // Wiring happens only after every field, including Bonded, is set, so none of the
            // load-time values reach the save handlers.
            WireCard(card);
        }

        // Populate names list
        AllCardNames = new ObservableCollection<string>(
            _allCards.Select(c => c.Name).OrderBy(n => n));
        // The data source may have changed since the last load, so the bound database labels are
        // told to read their values again.
        this.RaisePropertyChanged(nameof(ActiveDatabaseLabel));
        this.RaisePropertyChanged(nameof(IsExternalDatabase));
        this.RaisePropertyChanged(nameof(ExternalDatabaseBanner));

        // Rebuilds the display from the new list, and UpdateStats then refreshes the counters and
        // the save button text.
        ApplyFilters();
        UpdateStats();
    }

    // ----------------------------------------------------------------
    // Wire one card item with DB save subscriptions
    // ----------------------------------------------------------------
    private void WireCard(CollectionCardItem card)
    {
        // WhenAnyValue emits the current value as soon as it is subscribed. Skip(1) drops that
        // first emission, so only later changes are saved.
        card.WhenAnyValue(x => x.Owned)
            .Skip(1)
            .Subscribe(owned =>
            {
                if (_bulkUpdate) return; // bulk operation active — skip individual save
                // Keeps quantity in line with ownership: ticking a card with quantity 0 gives it
                // 1, and unticking sets 0. Because these assignments go through the same item, the
                // Quantity subscription below can write the new quantity as well.
                if (owned && card.Quantity == 0) card.Quantity = 1;
                if (!owned) card.Quantity = 0;
                // The owned flag is written even if the database update then fails; the in-memory
                // value stays changed and the error goes to ShowMessage.
                SaveOwnedToDb(card, owned);
                UpdateStats();
            })
            .DisposeWith(_cardSubs);

        // Subscribe to qty changes independently
        card.WhenAnyValue(x => x.Quantity)
            .Skip(1)
            .Subscribe(qty =>
            {
                if (_bulkUpdate) return; // bulk operation active — skip individual save
                // A quantity change does not change Owned and does not refresh the stats; for
                // example, setting quantity to 0 leaves the card ticked.
                SaveQuantityToDb(card, qty);
                this.RaisePropertyChanged(nameof(SaveButtonText));
            })
            .DisposeWith(_cardSubs);

        card.WhenAnyValue(x => x.IsWishlist)
            .Skip(1)
            .Subscribe(w =>
            {
                if (_bulkUpdate) return; // bulk operation active — skip individual save
                // Wishlist state is kept in WishlistStore, not in the cards table.
                SaveWishlist(card, w);
            })
            .DisposeWith(_cardSubs);


        card.WhenAnyValue(x => x.FiguresPerCard)
            .Skip(1)
            .Subscribe(fpc =>
            {
                if (_bulkUpdate) return; // bulk operation active — skip individual save
                // Saved the same way as quantity, one UPDATE per change.
                SaveFiguresPerCardToDb(card, fpc);
                this.RaisePropertyChanged(nameof(SaveButtonText));
            })
            .DisposeWith(_cardSubs);

        // Set per-card commands
        card.DeleteCommand = ReactiveCommand.CreateFromTask(() => DeleteCardAsync(card));
        // Each per-card command captures its own item, so a row's button acts on that card without
        // a parameter. They are rebuilt with the subscriptions on every load.
        card.ToggleCustomCommand = ReactiveCommand.Create(() => ToggleCustom(card));
        card.ToggleWishlistCommand = ReactiveCommand.Create(() => ToggleWishlist(card));
    }

    // ----------------------------------------------------------------
    // Apply search/group/filter
    // ----------------------------------------------------------------
    private void ApplyFilters()
    {
        Console.WriteLine($"ApplyFilters called — GroupMode={GroupMode} FilterMode={FilterMode} cards={_allCards.Count}");
        // The filter steps build a deferred query over the live list. Nothing runs until the sort
        // below calls ToList.
        IEnumerable<CollectionCardItem> filtered = _allCards;

        // Search first
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // This is a case-insensitive substring match on Name. While it is active, neither the
            // custom/wishlist group filtering nor FilterMode applies: with GroupMode "wishlist"
            // and search text "dragon", every card whose name contains "dragon" is shown,
            // wishlisted or not.
            filtered = filtered.Where(c =>
                c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }
        else if (GroupMode == "custom")
        {
            // Custom mode shows only custom cards, and FilterMode is ignored.
            filtered = filtered.Where(c => c.IsCustom);
        }
        else if (GroupMode == "wishlist")
        {
            // Wishlist mode: only show wishlist cards, ignore FilterMode
            filtered = filtered.Where(c => c.IsWishlist);
        }
        else
        {
            // Any unrecognised FilterMode falls to the last arm and keeps all cards.
            filtered = FilterMode switch
            {
                "owned" => filtered.Where(c => c.Owned),
                "missing" => filtered.Where(c => !c.Owned),
                _ => filtered // "all" — include wishlist cards too
            };
        }

        // Sort: Set = set order + A-Z within set, Allegiance A-Z, otherwise A-Z
        List<CollectionCardItem> sortedList = GroupMode switch
        {
            "set" => filtered
                        .OrderBy(c => SetWaveData.GetSortOrder(c.SetName))
                        .ThenBy(c => c.Name)
                        .ToList(),
            "allegiance" => filtered
                        .OrderBy(c => c.Allegiance)
                        .ThenBy(c => c.Name)
                        .ToList(),
            _ => filtered
                        .OrderBy(c => c.Name)
                        .ToList()
        };

        // Insert headers when grouping by set or allegiance
        if (GroupMode == "set" || GroupMode == "allegiance")
        {
            // Headers are added wherever the group key differs from the previous card's key, which
            // relies on the sort above having placed equal keys next to each other.
            var newSorted = new List<CollectionCardItem>();
            string? lastGroup = null;
            foreach (var card in sortedList)
            {
                // Set names and allegiances are compared with string !=, which is ordinal and
                // case-sensitive, so "Jandar" and "jandar" would get separate headers.
                string? group = GroupMode == "set" ? card.SetName : card.Allegiance;
                if (group != lastGroup)
                {
                    string label;
                    // Cards with an empty or null set name or allegiance are grouped under
                    // "(Unknown)".
                    if (string.IsNullOrEmpty(group))
                        label = "(Unknown)";
                    else if (GroupMode == "set")
                    {
                        // When the wave label is non-empty, the header is the set name, two
                        // spaces, an em dash, two spaces and the wave label; otherwise it is just
                        // the set name.
                        string wave = SetWaveData.GetWaveLabel(group);
                        label = string.IsNullOrEmpty(wave)
                            ? group
                            : group + "  —  " + wave;
                    }
                    else
                        label = group;

                    // Header items exist only in the display list. They are not in _allCards and
                    // are never wired, so they are never saved or counted.
                    newSorted.Add(new CollectionCardItem
                    {
                        IsGroupHeader = true,
                        GroupHeaderText = label
                    });
                    lastGroup = group;
                }
                newSorted.Add(card);
            }
            DisplayCards = newSorted;
        }
        else
        {
            DisplayCards = sortedList;
        }
    }

    // ----------------------------------------------------------------
    // Stats
    // ----------------------------------------------------------------
    private void UpdateStats()
    {
        // All counts come from the full card list, so search and filters do not affect them.
        TotalCards = _allCards.Count;
        OwnedCards = _allCards.Count(c => c.Owned);
        MissingCards = TotalCards - OwnedCards;
        CustomCards = _allCards.Count(c => c.IsCustom);
        // All returns true for an empty list, so with no cards the label reads "Untick All".
        ToggleAllLabel = _allCards.All(c => c.Owned) ? "Untick All" : "Tick All";
        // Raised here because ToggleAll skips the per-card subscriptions that would otherwise
        // raise it.
        this.RaisePropertyChanged(nameof(SaveButtonText));

        if (TotalCards > 0)
        {
            // Math.Round uses banker's rounding by default: 37 of 50 gives 74.0, so "37 (74%)",
            // and 1 of 8 gives 12.5, which rounds to 12, so "1 (12%)".
            int pct = (int)Math.Round(OwnedCards / (double)TotalCards * 100);
            OwnedDisplay = $"{OwnedCards} ({pct}%)";
        }
        else
        {
            // Avoids dividing by zero when no cards are loaded, giving "0".
            OwnedDisplay = OwnedCards.ToString();
        }
    }

    // ----------------------------------------------------------------
    // DB writes
    // ----------------------------------------------------------------
    private void SaveOwnedToDb(CollectionCardItem card, bool owned)
    {
        try
        {
            // Each save opens its own connection. The row's touch stamp and the change-log entry
            // follow the update, and a failure anywhere is reported through ShowMessage, if wired,
            // without undoing the in-memory change.
            using var conn = DatabaseService.GetConnection();
            var cmd = new SqliteCommand("UPDATE cards SET owned=$owned WHERE id=$id", conn);
            cmd.Parameters.AddWithValue("$owned", owned ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", card.Id);
            cmd.ExecuteNonQuery();
            DatabaseService.TouchCard(conn, card.Id);
            DatabaseService.LogChange("edit", (owned ? "Marked owned: " : "Marked not owned: ") + card.Name);
        }
        catch (Exception ex) { ShowMessage?.Invoke($"Couldn't save {card.Name}: {ex.Message}", "Error"); }
    }

    private void SaveQuantityToDb(CollectionCardItem card, int qty)
    {
        try
        {
            // The value comes from the subscription's emission, which is the item's new quantity.
            using var conn = DatabaseService.GetConnection();
            var cmd = new SqliteCommand("UPDATE cards SET quantity=$qty WHERE id=$id", conn);
            cmd.Parameters.AddWithValue("$qty", qty);
            cmd.Parameters.AddWithValue("$id", card.Id);
            cmd.ExecuteNonQuery();
            DatabaseService.TouchCard(conn, card.Id);
            DatabaseService.LogChange("edit", "Quantity updated: " + card.Name);
        }
        catch (Exception ex) { ShowMessage?.Invoke($"Couldn't save {card.Name}: {ex.Message}", "Error"); }
    }

    private void ToggleCustom(CollectionCardItem card)
    {
        // The flag is flipped in memory first; SaveCustomToDb reads it back from the item to
        // decide what to write.
        card.IsCustom = !card.IsCustom;
        SaveCustomToDb(card);
        UpdateStats();
        // Only custom mode filters on IsCustom, so the other modes do not need rebuilding; the
        // stats still change because CustomCards counts this flag.
        if (GroupMode == "custom") ApplyFilters();
    }

    private void SaveCustomToDb(CollectionCardItem card)
    {
        try
        {
            using var conn = DatabaseService.GetConnection();
            var cmd = new SqliteCommand("UPDATE cards SET custom=$c WHERE id=$id", conn);
            cmd.Parameters.AddWithValue("$c", card.IsCustom ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", card.Id);
            cmd.ExecuteNonQuery();
            DatabaseService.LogChange("edit", "Custom toggled: " + card.Name);
        }
        catch (Exception ex) { ShowMessage?.Invoke($"Couldn't save {card.Name}: {ex.Message}", "Error"); }
    }

    private void ToggleWishlist(CollectionCardItem card)
    {
        // The display is rebuilt in every mode here; SaveWishlist also rebuilds it in wishlist
        // mode.
        card.IsWishlist = !card.IsWishlist; // the IsWishlist subscription saves it to WishlistStore
        ApplyFilters();
    }

    private void SaveWishlist(CollectionCardItem card, bool wish)
    {
        // Removing a card from the wishlist stores a quantity of 0; adding it keeps the item's
        // current WishlistQty.
        WishlistStore.Set(card.Name, wish, wish ? card.WishlistQty : 0);

        // Immediately re-filter if currently viewing wishlists so the card disappears
        if (GroupMode == "wishlist")
            ApplyFilters();
    }
    private void SaveFiguresPerCardToDb(CollectionCardItem card, int fpc)
    {
        try
        {
            // Follows the same pattern as the owned and quantity saves: update, touch, log, and
            // report failures without rolling back memory.
            using var conn = DatabaseService.GetConnection();
            var cmd = new SqliteCommand("UPDATE cards SET figures_per_card=$fpc WHERE id=$id", conn);
            cmd.Parameters.AddWithValue("$fpc", fpc);
            cmd.Parameters.AddWithValue("$id", card.Id);
            cmd.ExecuteNonQuery();
            DatabaseService.TouchCard(conn, card.Id);
            DatabaseService.LogChange("edit", "Figures per card updated: " + card.Name);
        }
        catch (Exception ex) { ShowMessage?.Invoke($"Couldn't save {card.Name}: {ex.Message}", "Error"); }
    }

    // ----------------------------------------------------------------
    // Toggle All
    // ----------------------------------------------------------------
    private void ToggleAll()
    {
        // This is true when at least one card is unowned, so the toggle ticks every card; when
        // every card is owned it unticks all. For example, 3 cards with 2 owned gives true. An
        // empty list gives false, which changes nothing.
        bool allOwned = !_allCards.All(c => c.Owned);
        // Write all cards in one SQL UPDATE rather than N individual writes.
        try
        {
            // If any of these statements throws, the method returns before changing the in-memory
            // cards.
            using var conn = DatabaseService.GetConnection();
            // This mirrors the Owned subscription's rule in one statement: ticking makes quantity
            // 0 into 1 and leaves 3 as 3, and unticking sets every quantity to 0.
            var cmd = new SqliteCommand(
                "UPDATE cards SET owned=$owned, quantity=CASE WHEN $owned=1 AND quantity=0 THEN 1 WHEN $owned=0 THEN 0 ELSE quantity END", conn);
            cmd.Parameters.AddWithValue("$owned", allOwned ? 1 : 0);
            cmd.ExecuteNonQuery();
            // Every row gets the same UTC timestamp in the round-trip "o" format, instead of a
            // TouchCard call per card.
            var touchCmd = new SqliteCommand(
                "UPDATE cards SET updated_at=$ts", conn);
            touchCmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
            touchCmd.ExecuteNonQuery();
            DatabaseService.LogChange("edit", allOwned ? "Bulk marked all owned" : "Bulk marked all not owned");
        }
        catch (Exception ex) { ShowMessage?.Invoke($"Couldn't update the cards: {ex.Message}", "Error"); return; }

        // Update all in-memory cards without triggering per-card DB saves (bulk guard).
        _bulkUpdate = true;
        // The finally clears the flag even if a setter throws; otherwise every later edit would
        // skip its save.
        try
        {
            foreach (var card in _allCards)
            {
                // This repeats the SQL CASE rule in memory so the items match what was just
                // written.
                card.Owned = allOwned;
                if (allOwned && card.Quantity == 0) card.Quantity = 1;
                if (!allOwned) card.Quantity = 0;
            }
        }
        finally
        {
            _bulkUpdate = false;
        }

        // Run once here because the guarded subscriptions returned before their own UpdateStats
        // calls.
        UpdateStats();
    }

    // ----------------------------------------------------------------
    // Delete
    // ----------------------------------------------------------------
    private async Task DeleteCardAsync(CollectionCardItem card)
    {
        // Nothing is deleted unless the window has supplied a confirmation dialog.
        if (ConfirmAsync == null) return;
        bool confirmed = await ConfirmAsync(
            $"Permanently delete '{card.Name}'?\n\nThis removes its abilities and image.\nBonding links are preserved.\nThis cannot be undone.",
            "Delete Card");

        if (!confirmed) return;

        // These stay empty if the row cannot be found, which then skips both the tombstone and the
        // image removal.
        string uuid = "";
        string name = "";
        string imageOnDisk = "";
        try
        {
            using var conn = DatabaseService.GetConnection();

            // Pull identifying info so we can record a tombstone in the
            // deletions table BEFORE the row is removed.
            using (var sel = new SqliteCommand(
                "SELECT uuid, name, image_path FROM cards WHERE id=$id", conn))
            {
                sel.Parameters.AddWithValue("$id", card.Id);
                using var sr = sel.ExecuteReader();
                if (sr.Read())
                {
                    uuid = sr["uuid"]?.ToString() ?? "";
                    name = sr["name"]?.ToString() ?? "";
                    imageOnDisk = sr["image_path"]?.ToString() ?? "";
                }
            }

            // The abilities go first, then the card row; bonding rows are not touched here. The
            // statements run without an explicit transaction, so a later failure leaves the
            // earlier deletions in place while the card stays in memory.
            var delAbCmd = new SqliteCommand("DELETE FROM abilities WHERE card_id=$id", conn);
            delAbCmd.Parameters.AddWithValue("$id", card.Id);
            delAbCmd.ExecuteNonQuery();

            var delCmd = new SqliteCommand("DELETE FROM cards WHERE id=$id", conn);
            delCmd.Parameters.AddWithValue("$id", card.Id);
            delCmd.ExecuteNonQuery();

            // Record a tombstone for the deleted card. Skip if we couldn't
            // resolve the uuid (legacy card without a uuid).
            if (!string.IsNullOrEmpty(uuid))
            {
                // INSERT OR REPLACE overwrites any existing deletions row that conflicts on a
                // unique key instead of failing.
                var dCmd = new SqliteCommand(
                    "INSERT OR REPLACE INTO deletions (uuid, name, deleted_at) VALUES ($u, $n, $t)", conn);
                dCmd.Parameters.AddWithValue("$u", uuid);
                dCmd.Parameters.AddWithValue("$n", name);
                dCmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o"));
                dCmd.ExecuteNonQuery();
            }

            // Remove the local image file (if it exists) so the disk doesn't
            // accumulate orphan image files over time.
            // (not while viewing an external database: its paths may name this collection's images)
            if (!DatabaseService.IsExternalDatabase && !string.IsNullOrEmpty(imageOnDisk) && File.Exists(imageOnDisk))
            {
                // Failures while deleting the image are ignored, so a file that is locked or
                // already gone does not stop the delete.
                try { File.Delete(imageOnDisk); } catch { }
            }

            DatabaseService.LogChange("delete", "Card deleted: " + card.Name);
        }
        catch (Exception ex)
        {
            if (ShowMessage != null) await ShowMessage($"Error deleting card: {ex.Message}", "Error");
            return;
        }

        // The card leaves memory only after every database step has succeeded; the catch above
        // returns first otherwise.
        _allCards.Remove(card);
        ApplyFilters();
        UpdateStats();
        OnDataChanged?.Invoke();
    }

    // ----------------------------------------------------------------
    // Save / Save As / file operations
    // ----------------------------------------------------------------
    // Commits the session to the real database (with backups), as Save and Exit does, and starts a new session.
    private async Task Save()
    {
        try
        {
            // The session is restarted only if the commit succeeds; a failed commit starts no new
            // session and shows the error.
            DatabaseService.CommitSession();
            DatabaseService.InitialiseSession();
        }
        catch (Exception ex)
        {
            if (ShowMessage != null) await ShowMessage($"Save failed: {ex.Message}", "Error");
        }
        // Raised whether or not the save succeeded, so the button reflects the current session
        // state either way.
        this.RaisePropertyChanged(nameof(SaveButtonText));
    }

    private async Task SaveAs()
    {
        if (SaveFileAsync == null) return;
        string? path = await SaveFileAsync("Save Database As", "Heroscape Database|*.db", "heroscape.db");
        if (path == null) return;
        try
        {
            // Copies the file from GetDbPath(), overwriting any existing file at the chosen path.
            File.Copy(DatabaseService.GetDbPath(), path, true);
            if (ConfirmAsync != null)
            {
                // Switching is offered only when a confirmation dialog is wired; otherwise the
                // copy is just saved.
                bool switchNow = await ConfirmAsync($"Saved to:\n{path}\n\nSwitch to this database now?", "Save As");
                if (switchNow)
                    SwitchToExternalDatabase(path);
            }
        }
        catch (Exception ex)
        {
            if (ShowMessage != null) await ShowMessage($"Save As failed: {ex.Message}", "Error");
        }
    }

    private void ReturnToMyDatabase()
    {
        // The path is cleared before LoadCards runs, so the reload reads from whatever
        // DatabaseService now resolves. LoadCards raises the same label notifications again.
        DatabaseService.ActiveDbPath = null;
        this.RaisePropertyChanged(nameof(IsExternalDatabase));
        this.RaisePropertyChanged(nameof(ExternalDatabaseBanner));
        this.RaisePropertyChanged(nameof(ActiveDatabaseLabel));
        LoadCards();
        OnExternalDatabaseChanged?.Invoke();
    }

    public void SwitchToExternalDatabase(string path)
    {
        // Sets the path before reloading so LoadCards reads the new file. Both SaveAs and the
        // import view path lead here.
        DatabaseService.ActiveDbPath = path;
        this.RaisePropertyChanged(nameof(IsExternalDatabase));
        this.RaisePropertyChanged(nameof(ExternalDatabaseBanner));
        this.RaisePropertyChanged(nameof(ActiveDatabaseLabel));
        LoadCards();
        OnExternalDatabaseChanged?.Invoke();
    }

    /// <summary>
    /// Images are looked up in a card_images folder next to the chosen file. Counts are reported
    /// only after the cards have been reloaded, and a failed merge leaves the loaded cards
    /// unchanged.
    /// </summary>
    public async Task MergeExternalDatabase(string path)
    {
        int added, updated, images, bonds;
        try
        {
            string imagesFolder = Path.Combine(Path.GetDirectoryName(path)!, "card_images");
            (added, updated, images, bonds) = MergeFromDatabase(path, imagesFolder);
            DatabaseService.LogChange("add",
                $"Merge from {Path.GetFileName(path)}: +{added} updated:{updated}");
        }
        catch (Exception ex)
        {
            if (ShowMessage != null) await ShowMessage("Merge failed: " + ex.Message, "Error");
            return;
        }

        LoadCards();
        OnDataChanged?.Invoke();
        if (ShowMessage != null)
            await ShowMessage($"Merge complete!\n\nAdded: {added}    Updated: {updated}    Images: {images}    Bonds: {bonds}",
                      "Merge Complete");
    }

    // Core merge logic — reads from dbPath, merges into the session database
    // Returns (added, updated, imagesCopied, bondsAdded)
    private (int added, int updated, int images, int bonds) MergeFromDatabase(string dbPath, string imagesFolder)
    {
        // The counts are returned to the caller for the summary message.
        int added = 0, updated = 0;
        int imagesCopied = 0;
        int bondsAdded = 0;
        // Copied images go here, and resolved image paths point into this folder.
        string sessionImgFolder = DatabaseService.GetImageFolder();
        // All source rows are read into memory first, so the read-only source connection is closed
        // before anything is written to the session database.
        var incomingCards = new List<(string name, string allegiance, int cost, string setName, int life,
            int move, int range,
            int attack, int defence, string type, string cardClass,
            string species, string personality, string size, string image,
            bool owned, int quantity, bool custom, int? renegadePoints, int? figuresPerCard,
            string uuid, string updatedAt)>();
        // Abilities are keyed by card name, case-insensitively, to match the NOCASE name lookup
        // used later. Two source cards whose names differ only in case share one list.
        var incomingAbilities = new Dictionary<string, List<(string, string, int)>>(StringComparer.OrdinalIgnoreCase);
        // Bonds are carried by card name because source row ids mean nothing in the local
        // database.
        var incomingBonds = new List<(string nameA, string nameB)>();

        // Pooling=False means disposing the connection actually closes the file, rather than
        // leaving a pooled connection open on it.
        using (var srcConn = new SqliteConnection(
            $"Data Source={dbPath};Mode=ReadOnly;Pooling=False;"))
        {
            srcConn.Open();

            // Detect optional columns once before the loop (not per-row)
            bool srcHasUuid = false, srcHasUpdatedAt = false, srcHasRenegadePoints = false, srcHasFiguresPerCard = false;
            // A failed probe leaves that flag and every later one false, and the missing values
            // are then read as null or empty.
            try
            {
                // COUNT(*) comes back as a 64-bit integer, so it is unboxed as long before the
                // comparison.
                srcHasUuid = (long)(new SqliteCommand(
                    "SELECT COUNT(*) FROM pragma_table_info('cards') WHERE name='uuid'", srcConn)
                    .ExecuteScalar() ?? 0L) > 0;
                srcHasUpdatedAt = (long)(new SqliteCommand(
                    "SELECT COUNT(*) FROM pragma_table_info('cards') WHERE name='updated_at'", srcConn)
                    .ExecuteScalar() ?? 0L) > 0;
                srcHasRenegadePoints = (long)(new SqliteCommand(
                    "SELECT COUNT(*) FROM pragma_table_info('cards') WHERE name='renegade_points'", srcConn)
                    .ExecuteScalar() ?? 0L) > 0;
                srcHasFiguresPerCard = (long)(new SqliteCommand(
                    "SELECT COUNT(*) FROM pragma_table_info('cards') WHERE name='figures_per_card'", srcConn)
                    .ExecuteScalar() ?? 0L) > 0;
            }
            catch { }

            // Read all cards from source
            using (var srcCmd = new SqliteCommand("SELECT * FROM cards ORDER BY name ASC", srcConn))
            using (var r = srcCmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // The required columns are read unconditionally, so a source without one of
                    // them throws here and the whole merge fails before any local write. Optional
                    // columns that are absent become null or empty.
                    incomingCards.Add((
                        r["name"]?.ToString() ?? "",
                        r["allegiance"]?.ToString() ?? "",
                        r["cost"] is DBNull ? 0 : Convert.ToInt32(r["cost"]),
                        r["set_name"]?.ToString() ?? "",
                        r["life"] is DBNull ? 0 : Convert.ToInt32(r["life"]),
                        r["move"] is DBNull ? 0 : Convert.ToInt32(r["move"]),
                        r["range"] is DBNull ? 0 : Convert.ToInt32(r["range"]),
                        r["attack"] is DBNull ? 0 : Convert.ToInt32(r["attack"]),
                        r["defence"] is DBNull ? 0 : Convert.ToInt32(r["defence"]),
                        r["type"]?.ToString() ?? "",
                        r["class"]?.ToString() ?? "",
                        r["species"]?.ToString() ?? "",
                        r["personality"]?.ToString() ?? "",
                        r["size"]?.ToString() ?? "",
                        r["image_path"]?.ToString() ?? "",
                        !(r["owned"] is DBNull) && Convert.ToInt32(r["owned"]) == 1,
                        r["quantity"] is DBNull ? 0 : Convert.ToInt32(r["quantity"]),
                        !(r["custom"] is DBNull) && Convert.ToInt32(r["custom"]) == 1,
                        (srcHasRenegadePoints && !(r["renegade_points"] is DBNull))
                            ? Convert.ToInt32(r["renegade_points"]) : (int?)null,
                        (srcHasFiguresPerCard && !(r["figures_per_card"] is DBNull))
                            ? Convert.ToInt32(r["figures_per_card"]) : (int?)null,
                        srcHasUuid ? (r["uuid"]?.ToString() ?? "") : "",
                        srcHasUpdatedAt ? (r["updated_at"]?.ToString() ?? "") : ""));
                }
            }

            // Read all abilities from source
            using (var absCmd = new SqliteCommand(
                "SELECT c.name AS card_name, a.name AS ab_name, a.description, a.order_num FROM abilities a JOIN cards c ON a.card_id = c.id ORDER BY a.order_num ASC", srcConn))
            using (var r = absCmd.ExecuteReader())
            {
                // Rows arrive in order_num order, so each card's list is built in ability order.
                while (r.Read())
                {
                    string cardName = r["card_name"]?.ToString() ?? "";
                    if (!incomingAbilities.ContainsKey(cardName))
                        incomingAbilities[cardName] = [];
                    incomingAbilities[cardName].Add((
                        r["ab_name"]?.ToString() ?? "",
                        r["description"]?.ToString() ?? "",
                        r["order_num"] is DBNull ? 0 : Convert.ToInt32(r["order_num"])));
                }
            }

            // Read all bonding pairs from source — may be empty if source is older DB
            try
            {
                // A source without a bonding table throws here; the catch leaves the bond list
                // empty and the merge carries on.
                using var bCmd = new SqliteCommand(
                    "SELECT ca.name AS name_a, cb.name AS name_b FROM bonding b JOIN cards ca ON b.card_id_a = ca.id JOIN cards cb ON b.card_id_b = cb.id", srcConn);
                using var r = bCmd.ExecuteReader();
                while (r.Read())
                    incomingBonds.Add((
                        r["name_a"]?.ToString() ?? "",
                        r["name_b"]?.ToString() ?? ""));
            }
            catch { }
        }

        // Connects to the session database. Each card is written with separate statements and no
        // enclosing transaction.
        using var conn = DatabaseService.GetConnection();

        // Process cards
        foreach (var card in incomingCards)
        {
            // Resolve image — copy if present in sibling card_images folder
            string resolvedImage = "";
            // Only the file name of the source path is used. An image is copied only if the source
            // folder has it and the session folder does not, so an existing local file with the
            // same name is kept rather than overwritten.
            if (!string.IsNullOrEmpty(card.image))
            {
                string fileName = Path.GetFileName(card.image);
                string sessionPath = Path.Combine(sessionImgFolder, fileName);

                if (!string.IsNullOrEmpty(imagesFolder) && Directory.Exists(imagesFolder))
                {
                    string srcPath = Path.Combine(imagesFolder, fileName);
                    if (File.Exists(srcPath) && !File.Exists(sessionPath))
                    {
                        try { File.Copy(srcPath, sessionPath); imagesCopied++; }
                        catch { }
                    }
                }
                // The path is resolved whenever the file exists locally, whether it was copied
                // just now or was already there; otherwise it stays empty.
                if (File.Exists(sessionPath)) resolvedImage = sessionPath;
            }

            // Cards are matched by name, ignoring case, so an incoming "Foo" updates a local
            // "foo". If several rows match, ExecuteScalar returns the first id.
            var chkCmd = new SqliteCommand(
                "SELECT id FROM cards WHERE name=$name COLLATE NOCASE", conn);
            chkCmd.Parameters.AddWithValue("$name", card.name);
            object? existingId = chkCmd.ExecuteScalar();

            // An existing card keeps its name, owned, quantity and custom values; only the game
            // attributes and the optional fields below are overwritten.
            if (existingId != null)
            {
                // Update existing card attributes (don't touch owned/quantity/custom)
                // Preserve any richer incoming uuid/updated_at when present.
                // Only adopt incoming uuid if no OTHER local row already holds it
                // (another card may have been renamed at the same slot).
                string writeUuid = "";
                // For example, if the incoming uuid is already held by local row 12 while this
                // match is row 5, row 5 keeps its own uuid instead of taking a duplicate.
                if (!string.IsNullOrEmpty(card.uuid))
                {
                    var dupCheck = new SqliteCommand(
                        "SELECT COUNT(*) FROM cards WHERE uuid=$u AND id<>$id", conn);
                    dupCheck.Parameters.AddWithValue("$u", card.uuid);
                    dupCheck.Parameters.AddWithValue("$id", Convert.ToInt32(existingId));
                    if (Convert.ToInt64(dupCheck.ExecuteScalar() ?? 0L) == 0L)
                        writeUuid = card.uuid;
                }
                // A non-empty incoming timestamp is copied as-is; otherwise updated_at is left
                // unchanged.
                string? writeUpdatedAt = !string.IsNullOrEmpty(card.updatedAt) ? card.updatedAt : null;
                // Optional assignments are appended only when there is a value to write, and their
                // parameters are added under the same conditions. A card whose image could not be
                // resolved keeps its current image_path.
                var updCmd = new SqliteCommand(@"UPDATE cards SET
                    allegiance=$al, cost=$co, set_name=$sn, life=$li, move=$mv, range=$rn,
                    attack=$at, defence=$df, type=$ty, class=$cl, species=$sp,
                    personality=$pe, size=$sz"
                    + (card.renegadePoints != null ? ", renegade_points=$rp" : "")
                    + (card.figuresPerCard != null ? ", figures_per_card=$fpc" : "")
                    + (writeUuid != "" ? ", uuid=$uuid" : "")
                    + (writeUpdatedAt != null ? ", updated_at=$ts" : "")
                    + (string.IsNullOrEmpty(resolvedImage) ? "" : ", image_path=$ip")
                    + " WHERE id=$cid", conn);
                if (card.renegadePoints != null)
                    updCmd.Parameters.AddWithValue("$rp", card.renegadePoints.Value);
                if (card.figuresPerCard != null)
                    updCmd.Parameters.AddWithValue("$fpc", card.figuresPerCard.Value);
                updCmd.Parameters.AddWithValue("$al", card.allegiance);
                updCmd.Parameters.AddWithValue("$co", card.cost);
                updCmd.Parameters.AddWithValue("$sn", card.setName);
                updCmd.Parameters.AddWithValue("$li", card.life);
                updCmd.Parameters.AddWithValue("$mv", card.move);
                updCmd.Parameters.AddWithValue("$rn", card.range);

                updCmd.Parameters.AddWithValue("$at", card.attack);
                updCmd.Parameters.AddWithValue("$df", card.defence);
                updCmd.Parameters.AddWithValue("$ty", card.type);
                updCmd.Parameters.AddWithValue("$cl", card.cardClass);
                updCmd.Parameters.AddWithValue("$sp", card.species);
                updCmd.Parameters.AddWithValue("$pe", card.personality);
                updCmd.Parameters.AddWithValue("$sz", card.size);

                updCmd.Parameters.AddWithValue("$cid", Convert.ToInt32(existingId));
                if (writeUuid != "") updCmd.Parameters.AddWithValue("$uuid", writeUuid);
                if (writeUpdatedAt != null) updCmd.Parameters.AddWithValue("$ts", writeUpdatedAt);
                if (!string.IsNullOrEmpty(resolvedImage))
                    updCmd.Parameters.AddWithValue("$ip", resolvedImage);
                updCmd.ExecuteNonQuery();

                // Replace abilities
                int cardId = Convert.ToInt32(existingId);
                // Abilities are replaced wholesale. If the source has none for this card, the
                // local card is left with no abilities. The id is an int, so interpolating it
                // cannot alter the statement.
                new SqliteCommand($"DELETE FROM abilities WHERE card_id={cardId}", conn).ExecuteNonQuery();
                if (incomingAbilities.TryGetValue(card.name, out var ab))
                    InsertAbilities(conn, cardId, ab);

                updated++;
            }
            else
            {
                // New card — insert path. Resolve a uuid up-front:
                //   1. Use the incoming uuid if present and not already held by another row.
                //   2. Otherwise mint a fresh one.
                // This guarantees every newly-merged card carries a stable identifier.
                string writeUuid = card.uuid;
                // Example: an incoming uuid already present on any local row is dropped and a new
                // GUID is generated; an empty incoming uuid also gets a new GUID.
                if (!string.IsNullOrEmpty(writeUuid))
                {
                    var dupCheck = new SqliteCommand(
                        "SELECT COUNT(*) FROM cards WHERE uuid=$u", conn);
                    dupCheck.Parameters.AddWithValue("$u", writeUuid);
                    if (Convert.ToInt64(dupCheck.ExecuteScalar() ?? 0L) > 0L)
                        writeUuid = "";
                }
                if (string.IsNullOrEmpty(writeUuid))
                    writeUuid = Guid.NewGuid().ToString();
                // Cards without a source timestamp are stamped with the current UTC time in
                // round-trip format.
                string writeUpdatedAt = !string.IsNullOrEmpty(card.updatedAt)
                    ? card.updatedAt
                    : DateTime.UtcNow.ToString("o");

                var insCmd = new SqliteCommand(
                    @"INSERT INTO cards
                      (name, allegiance, cost, set_name, life, move, range, attack, defence, 
                       type, class, species, personality, size, image_path, owned, quantity, custom, renegade_points, figures_per_card, uuid, updated_at)
                      VALUES ($nm,$al,$co,$sn,$li,$mv,$rn,$at,$df,$ty,$cl,$sp,$pe,$sz,
                              $ip,$ow,$qt,$cu,$rp,$fpc,$uuid,$ts)", conn);
                // A missing renegade_points value is written as NULL, while figures_per_card
                // defaults to 1, the same default LoadCards uses for NULL.
                insCmd.Parameters.AddWithValue("$rp", (object?)card.renegadePoints ?? DBNull.Value);
                insCmd.Parameters.AddWithValue("$fpc", card.figuresPerCard ?? 1);
                insCmd.Parameters.AddWithValue("$nm", card.name);
                insCmd.Parameters.AddWithValue("$al", card.allegiance);
                insCmd.Parameters.AddWithValue("$co", card.cost);
                insCmd.Parameters.AddWithValue("$sn", card.setName);
                insCmd.Parameters.AddWithValue("$li", card.life);
                insCmd.Parameters.AddWithValue("$mv", card.move);
                insCmd.Parameters.AddWithValue("$rn", card.range);

                insCmd.Parameters.AddWithValue("$at", card.attack);
                insCmd.Parameters.AddWithValue("$df", card.defence);
                insCmd.Parameters.AddWithValue("$ty", card.type);
                insCmd.Parameters.AddWithValue("$cl", card.cardClass);
                insCmd.Parameters.AddWithValue("$sp", card.species);
                insCmd.Parameters.AddWithValue("$pe", card.personality);
                insCmd.Parameters.AddWithValue("$sz", card.size);

                insCmd.Parameters.AddWithValue("$ip", resolvedImage);
                insCmd.Parameters.AddWithValue("$ow", card.owned ? 1 : 0);
                insCmd.Parameters.AddWithValue("$qt", card.quantity);
                insCmd.Parameters.AddWithValue("$cu", card.custom ? 1 : 0);
                insCmd.Parameters.AddWithValue("$uuid", writeUuid);
                insCmd.Parameters.AddWithValue("$ts", writeUpdatedAt);
                insCmd.ExecuteNonQuery();

                // last_insert_rowid is per connection, so it must run on the same connection
                // straight after the INSERT to return this card's id.
                var rowIdCmd = new SqliteCommand("SELECT last_insert_rowid()", conn);
                int newId = Convert.ToInt32(rowIdCmd.ExecuteScalar());
                if (incomingAbilities.TryGetValue(card.name, out var ab))
                    InsertAbilities(conn, newId, ab);

                added++;
            }
        }

        // Merge bonding relationships from source
        foreach (var bond in incomingBonds)
        {
            try
            {
                // Bonds are added by card name; bondsAdded counts every AddBond call that returned
                // without throwing.
                DatabaseService.AddBond(bond.nameA, bond.nameB);
                bondsAdded++;
            }
            catch { } // silently skip if card missing or constraint error
        }


        return (added, updated, imagesCopied, bondsAdded);
    }

    /// <summary>
    /// Returns "" when the file has no app_meta table, no database_version key, or cannot be read;
    /// callers treat "" as "leave the installed version alone".
    /// </summary>
    private static string ReadSourceDbVersion(string dbPath)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                $"Data Source={dbPath};Mode=ReadOnly;Pooling=False;");
            conn.Open();
            if (Convert.ToInt64(new Microsoft.Data.Sqlite.SqliteCommand(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta'", conn)
                .ExecuteScalar() ?? 0L) == 0L) return "";
            return new Microsoft.Data.Sqlite.SqliteCommand(
                "SELECT value FROM app_meta WHERE key='database_version'", conn)
                .ExecuteScalar()?.ToString() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Each ability keeps its source order number rather than its position in the list.
    /// </summary>
    private static void InsertAbilities(SqliteConnection conn, int cardId, List<(string name, string desc, int order)> abilities)
    {
        for (int i = 0; i < abilities.Count; i++)
        {
            var cmd = new SqliteCommand(
                "INSERT INTO abilities (card_id, order_num, name, description) VALUES ($id, $ord, $nm, $dc)", conn);
            cmd.Parameters.AddWithValue("$id", cardId);
            cmd.Parameters.AddWithValue("$ord", abilities[i].order);
            cmd.Parameters.AddWithValue("$nm", abilities[i].name);
            cmd.Parameters.AddWithValue("$dc", abilities[i].desc);
            cmd.ExecuteNonQuery();
        }
    }

    // ----------------------------------------------------------------
    // Export package — ZIP db + images
    // ----------------------------------------------------------------
    private async Task ExportPackage()
    {
        // The export is skipped when the window has supplied no save dialog or the user cancels
        // it.
        if (SaveFileAsync == null) return;
        string? outputPath = await SaveFileAsync(
            "Export Package",
            "Heroscape Package|*.hsmpkg",
            "heroscape_package.hsmpkg");
        if (outputPath == null) return;

        try
        {
            // ZipFile.Open in Create mode throws if the file already exists, so a previous file at
            // the same path is deleted first.
            if (File.Exists(outputPath)) File.Delete(outputPath);

            // Export the REAL database — never the session copy.
            // This ensures pending changes are never baked into files that
            // other computers import or merge.
            string realDb = DatabaseService.RealDbPath;
            // The zip is built from a copy in the temp folder under a fixed name, overwritten on
            // each export.
            string dbExportTempPath = Path.Combine(Path.GetTempPath(), "heroscape_export_temp.db");
            File.Copy(realDb, dbExportTempPath, true);

            using (var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(dbExportTempPath, "heroscape.db");

                string imgFolder = DatabaseService.GetImageFolder();
                // Only files directly in the image folder are packed; subfolders are not included.
                foreach (var imgFile in Directory.GetFiles(imgFolder))
                    zip.CreateEntryFromFile(imgFile, "card_images/" + Path.GetFileName(imgFile));
            }

            // Reached only when zipping succeeded; if it throws, the temp copy stays until the
            // next export overwrites it.
            File.Delete(dbExportTempPath);

            if (ShowMessage != null)
                await ShowMessage(
                    $"Package exported successfully!\n{outputPath}\n\nThis file contains your database and all card images.",
                    "Export Complete");
        }
        catch (Exception ex)
        {
            if (ShowMessage != null)
                await ShowMessage($"Export failed: {ex.Message}", "Error");
        }
    }

    private async Task ImportPackage()
    {
        // Importing needs both the open-file dialog and the choice dialog; without either, nothing
        // happens.
        if (OpenFileAsync == null || ImportChoiceAsync == null) return;

        string? filePath = await OpenFileAsync(
            "Import Database",
            "Heroscape Files|*.hsmpkg;*.db");
        // A cancelled dialog or a path that no longer exists ends the import silently.
        if (filePath == null || !File.Exists(filePath)) return;

        string? action = await ImportChoiceAsync(
            "What would you like to do?\n\n" +
            "• View — open this database to look through it, without changing your collection\n" +
            "• Merge — add these cards and images into your current collection (keeps your existing cards)\n" +
            "• Replace — replace your entire collection with this one",
            "Import Database");

        if (action is null or "cancel") return;

        // Only the .hsmpkg extension is treated as a zip package; any other chosen file is opened
        // as a raw SQLite database.
        bool isPackage = filePath.EndsWith(".hsmpkg", StringComparison.OrdinalIgnoreCase);

        // ---- VIEW ---- (a package's heroscape.db goes to a temporary folder named after the package)
        if (action == "view")
        {
            string viewPath = filePath;
            try
            {
                if (isPackage)
                {
                    // The GUID gives each view its own folder, and the inner folder is named after
                    // the package file. Only heroscape.db is extracted, not the images, and the
                    // package itself is left unchanged.
                    string viewDir = Path.Combine(Path.GetTempPath(), "heroscape_view_" + Guid.NewGuid().ToString("N"),
                        Path.GetFileNameWithoutExtension(filePath));
                    Directory.CreateDirectory(viewDir);
                    viewPath = Path.Combine(viewDir, "heroscape.db");
                    using var zip = ZipFile.OpenRead(filePath);
                    (zip.GetEntry("heroscape.db") ?? throw new InvalidDataException("the package holds no heroscape.db"))
                        .ExtractToFile(viewPath, true);
                }
                // A raw .db file is opened in place; a package's extracted copy is opened instead.
                SwitchToExternalDatabase(viewPath);
            }
            catch (Exception ex)
            {
                if (ShowMessage != null) await ShowMessage("View failed: " + ex.Message, "Error");
            }
            return;
        }

        // ---- MERGE ----
        if (action == "merge")
        {
            int added = 0, updated = 0, images = 0, bonds = 0;
            string? extractedDir = null;
            try
            {
                // Package contents are extracted to a unique temp folder, so MergeFromDatabase
                // finds both the database and its card_images folder as ordinary files.
                if (isPackage)
                {
                    // The image FILES ship inside the ZIP, not next to the DB.
                    // Extract the package to a temp folder so the merge logic
                    // can find the images.
                    string tempDir = Path.Combine(Path.GetTempPath(),
                        "heroscape_merge_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDir);
                    // A trailing separator makes the prefix test match whole folder names, so a
                    // sibling such as heroscape_merge_ab2 does not pass a check against
                    // heroscape_merge_ab.
                    string tempRoot = Path.GetFullPath(tempDir);
                    if (!tempRoot.EndsWith(Path.DirectorySeparatorChar))
                        tempRoot += Path.DirectorySeparatorChar;
                    using (var zip = ZipFile.OpenRead(filePath))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            // Skip directory entries (they have empty Name);
                            // extract both heroscape.db and card_images/*.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            // Zip entry names use forward slashes, so they are converted before
                            // combining, and GetFullPath resolves any ".." parts before the
                            // containment test. For example, "../x.db" ends up outside the folder
                            // and is skipped.
                            string destPath = Path.GetFullPath(Path.Combine(tempDir,
                                entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                            // Only extract entries that resolve inside the temp folder.
                            if (!destPath.StartsWith(tempRoot, StringComparison.Ordinal)) continue;
                            // Creates nested folders such as card_images before writing a file
                            // into them.
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                    }
                    extractedDir = tempDir;
                }

                string dbPath = isPackage
                    ? Path.Combine(extractedDir!, "heroscape.db")
                    : filePath;
                // For a raw .db file, images are expected in a card_images folder beside it, as
                // MergeExternalDatabase also assumes.
                string imgPath = isPackage
                    ? Path.Combine(extractedDir!, "card_images")
                    : Path.Combine(Path.GetDirectoryName(filePath)!, "card_images");

                (added, updated, images, bonds) = MergeFromDatabase(dbPath, imgPath);

                DatabaseService.LogChange("add",
                    $"Merge from {Path.GetFileName(filePath)}: +{added} updated:{updated}");

                // Adopt the imported source's database version as our local one —
                // we've just adopted its cards/abilities/bonds.
                string sourceVer = ReadSourceDbVersion(dbPath);
                if (!string.IsNullOrEmpty(sourceVer))
                    UpdateService.SetInstalledDatabaseVersion(sourceVer);
            }
            catch (Exception ex)
            {
                if (ShowMessage != null) await ShowMessage("Merge failed: " + ex.Message, "Error");
                return;
            }
            finally
            {
                // The finally runs even after the catch's return, so the temp folder is removed on
                // failure too; errors while removing it are ignored.
                if (extractedDir != null)
                    try { Directory.Delete(extractedDir, recursive: true); } catch { }
            }

            // Cards are reloaded only after a successful merge.
            LoadCards();
            OnDataChanged?.Invoke();
            if (ShowMessage != null)
                await ShowMessage(
                    $"Merge complete!\n\nAdded: {added}    Updated: {updated}    Images: {images}    Bonds: {bonds}",
                    "Merge Complete");
            return;
        }

        // ---- REPLACE ----
        if (ConfirmAsync == null) return;
        bool confirmed = await ConfirmAsync(
            "This will replace your entire collection. This cannot be undone. Continue?",
            "Replace Collection");

        if (!confirmed) return;

        // Discard any live or interrupted session first
        DatabaseService.DiscardSession();
        SqliteConnection.ClearAllPools();

        try
        {
            string dataFolder = DatabaseService.GetDataFolder();
            // The replaced collection always lives at heroscape.db in the data folder.
            string destDb = Path.Combine(dataFolder, "heroscape.db");
            string imagesFolder = DatabaseService.GetImageFolder();
            Directory.CreateDirectory(imagesFolder);

            if (isPackage)
            {
                using (var zip = ZipFile.OpenRead(filePath))
                {
                    var dbEntry = zip.GetEntry("heroscape.db");
                    // A package without heroscape.db leaves the current database file in place;
                    // only its images are extracted, and the path rewrite below then runs on the
                    // existing file.
                    if (dbEntry != null) dbEntry.ExtractToFile(destDb, true);
                    foreach (var entry in zip.Entries)
                    {
                        // Only each entry's file name is used, so images land flat in the images
                        // folder and overwrite local files with the same name.
                        if (entry.FullName.StartsWith("card_images/") && entry.Name != "")
                            entry.ExtractToFile(Path.Combine(imagesFolder, entry.Name), true);
                    }
                }
                // Fix absolute image paths pointing to other machines
                using (var fixConn = new SqliteConnection($"Data Source={destDb};"))
                {
                    fixConn.Open();
                    var rows = new List<(long id, string path)>();
                    // Rows with a NULL image_path are excluded too, because comparing NULL with ''
                    // yields NULL. Each path is then rebuilt from its file name; for example, a
                    // path ending in x.png becomes the local images folder plus x.png.
                    using (var sel = new SqliteCommand("SELECT id, image_path FROM cards WHERE image_path != ''", fixConn))
                    using (var r = sel.ExecuteReader())
                        while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1)));
                    foreach (var (id, oldPath) in rows)
                    {
                        string newPath = Path.Combine(imagesFolder, Path.GetFileName(oldPath));
                        using var upd = new SqliteCommand("UPDATE cards SET image_path=$p WHERE id=$id", fixConn);
                        upd.Parameters.AddWithValue("$p", newPath);
                        upd.Parameters.AddWithValue("$id", id);
                        upd.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                // The raw database replaces the local one, and images are copied best-effort from
                // a sibling card_images folder, skipping any file that fails.
                File.Copy(filePath, destDb, true);
                string sourceImg = Path.Combine(Path.GetDirectoryName(filePath)!, "card_images");
                if (Directory.Exists(sourceImg))
                    foreach (var img in Directory.GetFiles(sourceImg))
                        try { File.Copy(img, Path.Combine(imagesFolder, Path.GetFileName(img)), true); } catch { }
                DatabaseService.FixImagePaths(destDb);
            }
        }
        catch (Exception ex)
        {
            if (ShowMessage != null) await ShowMessage("Import failed: " + ex.Message, "Error");
            return;
        }

        // A new session is started on the replaced database before the cards are reloaded from it.
        DatabaseService.InitialiseSession();
        LoadCards();
        OnDataChanged?.Invoke();
        string newDbPath = Path.Combine(DatabaseService.GetDataFolder(), "heroscape.db");
        // The version is read from the replaced database file in the data folder, and the
        // installed version changes only when that file records one.
        string importedVer = ReadSourceDbVersion(newDbPath);
        if (!string.IsNullOrEmpty(importedVer))
            UpdateService.SetInstalledDatabaseVersion(importedVer);
        if (ShowMessage != null) await ShowMessage("Collection replaced successfully!", "Import Complete");
    }
}
