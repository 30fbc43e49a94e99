/*
 * Backs the main card browser. It pulls every card from DatabaseService into _allCards, narrows
 * them by the selected allegiance, type, species, cost band and publisher checkboxes into
 * _navList, and steps through that list to set CurrentCard. Assigning CurrentCard loads its image
 * through a path-keyed bitmap cache and raises every card-derived property, so the view binds only
 * to properties here. Bond edits and database switches write through DatabaseService and then call
 * LoadAllCards, which rebuilds the lists and filter options and re-selects the same card by name.
 * Changes to the army collection recompute points used and remaining against a limit the user
 * types.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using Avalonia;
using Avalonia.Media.Imaging;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.ViewModels
{
    /// <summary>
    /// Owns the decoded bitmaps held in the image cache. Dispose releases them, and LoadAllCards
    /// also empties the cache on every reload so images are decoded afresh.
    /// </summary>
    public class MainViewModel : ReactiveObject, IDisposable
    {
        // Image cache — avoids reloading and re-decoding the same file on every navigation
        private readonly Dictionary<string, Bitmap> _imageCache = new();

        /// <summary>
        /// The source for name lookups, bond suggestions and the card counter; LoadAllCards
        /// replaces it wholesale.
        /// </summary>
        private List<CardData> _allCards = new();   // all cards in database
        /// <summary>
        /// Always a subset of _allCards, kept in _allCards order. Next and Prev wrap within it, and
        /// it is empty when no card passes the filters.
        /// </summary>
        private List<CardData> _navList  = new();   // cards matching current filter (navigated)
        /// <summary>
        /// Set while PopulateFilterOptions restores the three dropdown selections, so their setters
        /// skip ApplyFilters; LoadAllCards runs one filter pass afterwards instead.
        /// </summary>
        private bool _suppressFilter;
        private string _cardCountText = "";
        public string CardCountText
        {
            get => _cardCountText;
            private set => this.RaiseAndSetIfChanged(ref _cardCountText, value);
        }

        private CardData? _currentCard;
        public CardData? CurrentCard
        {
            get => _currentCard;
            // Runs on every assignment, even an unchanged one, reloading the image and re-raising
            // the properties listed in RaiseCardDependents. Add any new CurrentCard-based property
            // to that list or its binding will go stale.
            private set
            {
                this.RaiseAndSetIfChanged(ref _currentCard, value);
                LoadCardImage();
                RaiseCardDependents();
            }
        }

        private void RaiseCardDependents()
        {
            this.RaisePropertyChanged(nameof(CostText));
            this.RaisePropertyChanged(nameof(CurrentCardAbilities));
            this.RaisePropertyChanged(nameof(CurrentCardBonded));
            this.RaisePropertyChanged(nameof(IsCardLoaded));
            this.RaisePropertyChanged(nameof(CardIsOwned));
            this.RaisePropertyChanged(nameof(CardIsNotOwned));
            this.RaisePropertyChanged(nameof(CanAddToArmy));
            this.RaisePropertyChanged(nameof(HasNoBonding));
            this.RaisePropertyChanged(nameof(HasAbilities));
        }

        public bool IsCardLoaded => CurrentCard != null;

        /// <summary>
        /// The price follows the renegade toggle, which is why the UseRenegadePoints setter raises
        /// CostText again.
        /// </summary>
        public string CostText => CurrentCard == null ? "" :
            $"Cost: {CurrentCard.EffectivePoints(_useRenegadePoints)} pts";

        /// <summary>
        /// With no card loaded both flags are false, so neither the owned nor the unowned UI shows.
        /// </summary>
        public bool CardIsOwned    => CurrentCard?.Owned == true;
        public bool CardIsNotOwned => CurrentCard != null && !CurrentCard.Owned;
        /// <summary>
        /// A fresh empty list is returned when no card is loaded, so bindings never receive null.
        /// </summary>
        public List<AbilityData> CurrentCardAbilities => CurrentCard?.Abilities ?? new();
        public List<string>      CurrentCardBonded    => CurrentCard?.Bonded    ?? new();
        /// <summary>
        /// This is a lifted comparison: with no card, null &gt; 0 evaluates to false.
        /// </summary>
        public bool HasAbilities    => CurrentCard?.Abilities.Count > 0;
        public bool HasNoBonding    => CurrentCard == null || CurrentCard.Bonded.Count == 0;

        private Bitmap? _currentCardImage;
        public Bitmap? CurrentCardImage
        {
            get => _currentCardImage;
            private set => this.RaiseAndSetIfChanged(ref _currentCardImage, value);
        }

        private bool _hasCardImage;
        public bool HasCardImage
        {
            get => _hasCardImage;
            private set => this.RaiseAndSetIfChanged(ref _hasCardImage, value);
        }

        /// <summary>
        /// Kept in step by the constructor's subscription on HasCardImage, since this computed
        /// property has no setter of its own to raise it.
        /// </summary>
        public bool HasNoCardImage => !HasCardImage;

        private ObservableCollection<string> _allCardNames = new();
        public ObservableCollection<string> AllCardNames
        {
            get => _allCardNames;
            private set => this.RaiseAndSetIfChanged(ref _allCardNames, value);
        }

        private string? _selectedSearchItem;
        public string? SelectedSearchItem
        {
            get => _selectedSearchItem;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedSearchItem, value);
                // NavigateToCardByName ends by setting this back to null; the whitespace check
                // stops that reset from starting another lookup.
                if (!string.IsNullOrWhiteSpace(value))
                    NavigateToCardByName(value);
            }
        }

        // ── Filter properties ─────────────────────────────────────────────────

        private ObservableCollection<string> _allegianceOptions = new();
        public ObservableCollection<string> AllegianceOptions
        {
            get => _allegianceOptions;
            private set => this.RaiseAndSetIfChanged(ref _allegianceOptions, value);
        }

        private string _selectedAllegiance = "All";
        public string SelectedAllegiance
        {
            get => _selectedAllegiance;
            // Each filter setter refilters immediately unless _suppressFilter is set, so changing
            // one dropdown re-evaluates all active filters together.
            set { this.RaiseAndSetIfChanged(ref _selectedAllegiance, value); if (!_suppressFilter) ApplyFilters(); }
        }

        private ObservableCollection<string> _typeOptions = new();
        public ObservableCollection<string> TypeOptions
        {
            get => _typeOptions;
            private set => this.RaiseAndSetIfChanged(ref _typeOptions, value);
        }

        private string _selectedType = "All";
        public string SelectedType
        {
            get => _selectedType;
            set { this.RaiseAndSetIfChanged(ref _selectedType, value); if (!_suppressFilter) ApplyFilters(); }
        }

        private ObservableCollection<string> _speciesOptions = new();
        public ObservableCollection<string> SpeciesOptions
        {
            get => _speciesOptions;
            private set => this.RaiseAndSetIfChanged(ref _speciesOptions, value);
        }

        private string _selectedSpecies = "All";
        public string SelectedSpecies
        {
            get => _selectedSpecies;
            set { this.RaiseAndSetIfChanged(ref _selectedSpecies, value); if (!_suppressFilter) ApplyFilters(); }
        }

        /// <summary>
        /// These strings are matched literally, en dash included, by the switch in ApplyFilters. A
        /// label edited here without the same edit there falls through to no cost filter.
        /// </summary>
        private ObservableCollection<string> _costOptions = new(new[] { "All", "0–100", "100–200", "200+" });
        public ObservableCollection<string> CostOptions
        {
            get => _costOptions;
            private set => this.RaiseAndSetIfChanged(ref _costOptions, value);
        }

        private string _selectedCost = "All";
        public string SelectedCost
        {
            get => _selectedCost;
            set { this.RaiseAndSetIfChanged(ref _selectedCost, value); if (!_suppressFilter) ApplyFilters(); }
        }

        private bool _filterClassic;
        public bool FilterClassic
        {
            get => _filterClassic;
            set { this.RaiseAndSetIfChanged(ref _filterClassic, value); if (!_suppressFilter) ApplyFilters(); }
        }

        private bool _filterRenegade;
        public bool FilterRenegade
        {
            get => _filterRenegade;
            set { this.RaiseAndSetIfChanged(ref _filterRenegade, value); if (!_suppressFilter) ApplyFilters(); }
        }

        private bool _filterCustom;
        public bool FilterCustom
        {
            get => _filterCustom;
            set { this.RaiseAndSetIfChanged(ref _filterCustom, value); if (!_suppressFilter) ApplyFilters(); }
        }

        // ── Army building / points limit ──────────────────────────────────────

        private ObservableCollection<ArmyCardItem> _armyCards = new();
        public ObservableCollection<ArmyCardItem> ArmyCards
        {
            get => _armyCards;
            private set => this.RaiseAndSetIfChanged(ref _armyCards, value);
        }

        /// <summary>
        /// Defaults to a delegate that does nothing, so rejected additions stay silent until some
        /// caller assigns a handler that shows the message.
        /// </summary>
        public System.Func<string, System.Threading.Tasks.Task> ShowArmyError { get; set; } = _ => System.Threading.Tasks.Task.CompletedTask;

        private int _pointsLimit = 500;
        public int PointsLimit => _pointsLimit;

        private string _pointsLimitText = "500";
        public string PointsLimitText
        {
            get => _pointsLimitText;
            set
            {
                this.RaiseAndSetIfChanged(ref _pointsLimitText, value);
                // Text that isn't a positive integer is kept for display but leaves the previous
                // limit in force. For example, "abc" or "0" keeps 500, while " 300 " is trimmed
                // and sets 300.
                if (int.TryParse(value?.Trim(), out var v) && v > 0)
                {
                    _pointsLimit = v;
                    this.RaisePropertyChanged(nameof(PointsRemaining));
                }
            }
        }

        /// <summary>
        /// Recomputed on every read by summing DisplayCost. Nothing caches it, so RefreshArmyPoints
        /// only needs to raise the change notifications.
        /// </summary>
        public int PointsUsed => ArmyCards.Sum(c => c.DisplayCost);
        /// <summary>
        /// Can go negative: with a 500 limit and 620 points in the army it reads -120.
        /// </summary>
        public int PointsRemaining => _pointsLimit - PointsUsed;

        private bool _allowUnowned;
        public bool AllowUnowned
        {
            get => _allowUnowned;
            set { this.RaiseAndSetIfChanged(ref _allowUnowned, value);
                  this.RaisePropertyChanged(nameof(CanAddToArmy)); }
        }

        private bool _useRenegadePoints;
        public bool UseRenegadePoints
        {
            get => _useRenegadePoints;
            set
            {
                this.RaiseAndSetIfChanged(ref _useRenegadePoints, value);
                // Persist the preference
                var settings = AppSettings.Load();
                // Reads the stored settings and writes them back with only this flag changed, so
                // the choice survives a restart.
                settings.UseRenegadePoints = value;
                AppSettings.Save(settings);
                // Update displayed cost and army list points
                this.RaisePropertyChanged(nameof(CostText));
                // Existing army entries are switched too, so PointsUsed reflects the new pricing
                // once the refresh below raises it.
                foreach (var c in ArmyCards) c.UseRenegade = value;
                RefreshArmyPoints();
            }
        }

        public bool CanAddToArmy => CurrentCard != null;

        /// <summary>Called after Generate populates the army list so the UI refreshes.</summary>
        public void LoadGeneratedArmy(System.Collections.Generic.List<ArmyCardItem> cards)
        {
            // Items are copied into the existing collection rather than replacing it, so the
            // constructor's CollectionChanged handler and current bindings stay attached.
            ArmyCards.Clear();
            foreach (var c in cards) ArmyCards.Add(c);
            RefreshArmyPoints();
        }

        // Bond editing
        private string _bondSearchText = "";
        public string BondSearchText
        {
            get => _bondSearchText;
            set
            {
                // Every keystroke rebuilds the suggestion list from _allCards.
                this.RaiseAndSetIfChanged(ref _bondSearchText, value);
                UpdateBondSuggestions();
            }
        }

        private ObservableCollection<string> _bondSuggestions = new();
        public ObservableCollection<string> BondSuggestions
        {
            get => _bondSuggestions;
            private set => this.RaiseAndSetIfChanged(ref _bondSuggestions, value);
        }

        private bool _showBondSuggestions;
        public bool ShowBondSuggestions
        {
            get => _showBondSuggestions;
            private set => this.RaiseAndSetIfChanged(ref _showBondSuggestions, value);
        }

        public ReactiveCommand<Unit, Unit> NextCardCommand { get; }
        public ReactiveCommand<Unit, Unit> PrevCardCommand { get; }
        public ReactiveCommand<Unit, Unit> AddToArmyCommand { get; }
        public ReactiveCommand<ArmyCardItem, Unit> RemoveFromArmyCommand { get; }
        public ReactiveCommand<string, Unit> AddBondCommand { get; }
        public ReactiveCommand<string, Unit> RemoveBondCommand { get; }
        public ReactiveCommand<Unit, Unit> ReturnToMyDatabaseCommand { get; }
        public ReactiveCommand<Unit, Unit> ClearFiltersCommand { get; }

        public MainViewModel()
        {
            // Reads into the field, not the property, so construction neither writes settings back
            // nor touches the army list.
            _useRenegadePoints = AppSettings.Load().UseRenegadePoints;
            // AddToArmyCommand is enabled while this observable reports true, that is while a card
            // is loaded.
            var canAdd = this.WhenAnyValue(x => x.CanAddToArmy);

            NextCardCommand = ReactiveCommand.Create(NavigateNext);
            PrevCardCommand = ReactiveCommand.Create(NavigatePrev);
            AddToArmyCommand = ReactiveCommand.CreateFromTask(TryAddCurrentCardToArmyAsync, canAdd);
            RemoveFromArmyCommand = ReactiveCommand.Create<ArmyCardItem>(RemoveFromArmy);
            AddBondCommand = ReactiveCommand.Create<string>(AddBond);
            RemoveBondCommand = ReactiveCommand.Create<string>(RemoveBond);
            ReturnToMyDatabaseCommand = ReactiveCommand.Create(ReturnToMyDatabase);
            ClearFiltersCommand = ReactiveCommand.Create(ClearFilters);
            ArmyCards.CollectionChanged += (_, _) => RefreshArmyPoints();   // the Army Builder edits this list too

            // Raise HasNoCardImage whenever HasCardImage changes
            this.WhenAnyValue(x => x.HasCardImage).Subscribe(_ => this.RaisePropertyChanged(nameof(HasNoCardImage)));
            this.RaisePropertyChanged(nameof(ActiveDatabaseLabel));
            // Runs last, after every command and subscription exists, so the first card assignment
            // notifies a fully built object.
            LoadAllCards();
        }

        public void LoadAllCards()
        {
            // The name is captured before the reload because the card objects are replaced; the
            // same card is found again by name below.
            var currentName = CurrentCard?.Name;

            // Cached bitmaps are disposed and dropped so images are decoded again after the
            // reload. Exceptions from Dispose are ignored so the reload still continues.
            foreach (var bmp in _imageCache.Values)
            {
                try { bmp.Dispose(); } catch { }
            }
            _imageCache.Clear();

            // Order matters here: names first, then filter options (which may reset selections to
            // All), then one filter pass that fills _navList.
            _allCards = DatabaseService.GetAllCards();
            AllCardNames.Clear();
            foreach (var c in _allCards) AllCardNames.Add(c.Name);
            PopulateFilterOptions();
            ApplyFilters();

            // The previously shown card is preferred if it still passes the filters. Otherwise the
            // first filtered card loads, or no card when nothing passes.
            if (currentName != null)
            {
                var match = _navList.FirstOrDefault(c => c.Name == currentName);
                if (match != null) { LoadCard(match); return; }
            }

            if (_navList.Count > 0) LoadCard(_navList[0]);
            else CurrentCard = null;
        }

        public void LoadAllCardsAndSelect(string selectName)
        {
            // The reload comes first so the lookup sees fresh data; NavigateToCardByName then
            // clears the filters if they hide the requested card.
            LoadAllCards();
            if (!string.IsNullOrWhiteSpace(selectName))
                NavigateToCardByName(selectName);
        }

        private void PopulateFilterOptions()
        {
            // Preserve selections across repopulation
            var prevA = SelectedAllegiance;
            // Selections are captured before the option lists are cleared and refilled.
            var prevT = SelectedType;
            var prevS = SelectedSpecies;

            _suppressFilter = true;
            Repopulate(AllegianceOptions, DatabaseService.GetDistinctValues("allegiance"));
            Repopulate(TypeOptions,       DatabaseService.GetDistinctValues("type"));
            Repopulate(SpeciesOptions,    DatabaseService.GetDistinctValues("species"));

            // A selection missing from the new values reverts to All, for example an allegiance
            // whose last card was removed from the database.
            SelectedAllegiance = AllegianceOptions.Contains(prevA) ? prevA : "All";
            SelectedType       = TypeOptions.Contains(prevT)       ? prevT : "All";
            SelectedSpecies    = SpeciesOptions.Contains(prevS)    ? prevS : "All";
            _suppressFilter    = false;
        }

        /// <summary>
        /// Refills in place, so controls bound to the collection keep the same instance.
        /// </summary>
        private static void Repopulate(ObservableCollection<string> col, List<string> items)
        {
            col.Clear();
            foreach (var item in items) col.Add(item);
        }

        private void ApplyFilters()
        {
            // With no cards at all, _navList is emptied and the count shows 0 / 0. CurrentCard is
            // not changed here; LoadAllCards clears it afterwards.
            if (_allCards.Count == 0)
            {
                _navList = new();
                CardCountText = "0 / 0 cards";
                return;
            }

            // Each active filter adds a lazy Where clause; nothing is evaluated until ToList
            // below.
            var filtered = _allCards.AsEnumerable();

            // Card fields are trimmed and compared ignoring case, so a stored value with stray
            // spaces or different capitals still matches the dropdown entry.
            if (SelectedAllegiance != "All")
                filtered = filtered.Where(c => string.Equals(c.Allegiance?.Trim(), SelectedAllegiance,
                    System.StringComparison.OrdinalIgnoreCase));

            if (SelectedType != "All")
                filtered = filtered.Where(c => string.Equals(c.UnitType?.Trim(), SelectedType,
                    System.StringComparison.OrdinalIgnoreCase));

            if (SelectedSpecies != "All")
                filtered = filtered.Where(c => string.Equals(c.Species?.Trim(), SelectedSpecies,
                    System.StringComparison.OrdinalIgnoreCase));

            // The bands don't overlap: a cost of 100 falls only in 0–100, 101 to 200 in 100–200,
            // and 201 upward in 200+. Any other value, including All, applies no cost filter.
            filtered = SelectedCost switch
            {
                "0–100"   => filtered.Where(c => c.Cost <= 100),
                "100–200" => filtered.Where(c => c.Cost > 100 && c.Cost <= 200),
                "200+"    => filtered.Where(c => c.Cost > 200),
                _         => filtered
            };

            // Ticked publisher boxes are ORed together. With Classic and Custom ticked, a card
            // passes if its Publisher is 1 or IsCustom is true; with none ticked, every publisher
            // passes.
            if (FilterClassic || FilterRenegade || FilterCustom)
                filtered = filtered.Where(c =>
                    (FilterClassic  && c.Publisher == 1)                          ||
                    (FilterRenegade && c.Publisher == 2)                          ||
                    (FilterCustom   && c.IsCustom));

            // After this, the view stays on the current card if List.Contains finds it in the new
            // list; otherwise the first filtered card loads.
            _navList = filtered.ToList();

            // The counter ignores filters: it reports owned cards over all cards, for example 12 /
            // 40, whatever filters are active.
            CardCountText = $"{_allCards.Count(c => c.Owned)} / {_allCards.Count} cards";

            if (_navList.Count == 0)
            {
                CurrentCard = null;
                return;
            }

            // If the current card is still in the filtered list, stay on it; otherwise go to first
            if (CurrentCard == null || !_navList.Contains(CurrentCard))
                LoadCard(_navList[0]);
        }

        private void ClearFilters()
        {
            // Set the backing fields directly so the setters don't re-filter on every change
            _selectedAllegiance = "All";
            _selectedType       = "All";
            _selectedSpecies    = "All";
            _selectedCost       = "All";
            _filterClassic = _filterRenegade = _filterCustom = false;
            // Raised by hand because assigning the fields skips RaiseAndSetIfChanged; without
            // these, the dropdowns and checkboxes would keep showing the old values.
            this.RaisePropertyChanged(nameof(FilterClassic));
            this.RaisePropertyChanged(nameof(FilterRenegade));
            this.RaisePropertyChanged(nameof(FilterCustom));
            this.RaisePropertyChanged(nameof(SelectedAllegiance));
            this.RaisePropertyChanged(nameof(SelectedType));
            this.RaisePropertyChanged(nameof(SelectedSpecies));
            this.RaisePropertyChanged(nameof(SelectedCost));
            ApplyFilters();
        }

        /// <summary>
        /// The single entry point for changing the shown card; the CurrentCard setter does the
        /// image and notification work.
        /// </summary>
        public void LoadCard(CardData card)
        {
            CurrentCard = card;
        }

        private void LoadCardImage()
        {
            // Every exit sets both CurrentCardImage and HasCardImage, so the image and the
            // no-image placeholder always agree.
            if (CurrentCard == null)
            {
                CurrentCardImage = null;
                HasCardImage = false;
                return;
            }

            var path = CurrentCard.ImagePath;
            // A null or empty path, or a file that no longer exists, shows the no-image state
            // without touching the cache.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                CurrentCardImage = null;
                HasCardImage = false;
                return;
            }

            // Keyed by the path string exactly as stored on the card, so revisiting a card reuses
            // its decoded bitmap.
            if (_imageCache.TryGetValue(path, out var cached))
            {
                CurrentCardImage = cached;
                HasCardImage = true;
                return;
            }

            // Read file stream directly rather than File.ReadAllBytes — avoids
            // an intermediate byte[] allocation on large card images.
            try
            {
                // The stream is closed when the try block ends. A failed decode caches nothing, so
                // the file is tried again on the next visit.
                using var fs = File.OpenRead(path);
                var bmp = new Bitmap(fs);
                _imageCache[path] = bmp;
                CurrentCardImage = bmp;
                HasCardImage = true;
            }
            catch
            {
                CurrentCardImage = null;
                HasCardImage = false;
            }
        }

        public void GoToNextCard() => NavigateNext();
        public void GoToPrevCard() => NavigatePrev();

        private void NavigateNext()
        {
            HeroscapeCardManager.Services.DebugLog.Log($"[NAV] Next: navList={_navList.Count}, idx={(CurrentCard != null ? _navList.IndexOf(CurrentCard) : -99)}, current={CurrentCard?.Name}");
            if (_navList.Count == 0) return;
            // A card missing from _navList, or no card at all, gives idx -1, so Next lands on
            // index 0. From the last of 5 cards (idx 4) it wraps to (4+1)%5 = 0.
            var idx = CurrentCard != null ? _navList.IndexOf(CurrentCard) : -1;
            LoadCard(_navList[(idx + 1) % _navList.Count]);
        }

        private void NavigatePrev()
        {
            HeroscapeCardManager.Services.DebugLog.Log($"[NAV] Prev: navList={_navList.Count}, idx={(CurrentCard != null ? _navList.IndexOf(CurrentCard) : -99)}, current={CurrentCard?.Name}");
            if (_navList.Count == 0) return;
            // A card missing from the list gives -1 from IndexOf and no card gives 0. Both hit the
            // idx <= 0 branch and wrap to the last card, for example index 4 of 5.
            var idx = CurrentCard != null ? _navList.IndexOf(CurrentCard) : 0;
            LoadCard(_navList[idx <= 0 ? _navList.Count - 1 : idx - 1]);
        }

        public void NavigateToCardByName(string name)
        {
            // The lookup ignores case and surrounding spaces and searches every card, so a name
            // hidden by the filters can still be found.
            if (string.IsNullOrWhiteSpace(name)) return;
            var key = name.Trim();

            // Search ALL cards — independent of any active filter / pagination state
            var match = _allCards.FirstOrDefault(c =>
                string.Equals(c.Name?.Trim(), key, StringComparison.OrdinalIgnoreCase));
            // Unknown names do nothing, leaving the current card and the search text as they are.
            if (match == null) return;

            // Reset filters if the match isn't in the current view, so it becomes navigable
            if (!_navList.Contains(match))
                ClearFilters();

            // ClearFilters above may already have loaded the first card; this line then moves to
            // the match, which is in the unfiltered list.
            LoadCard(match);

            // Clear the AutoCompleteBox display
            SelectedSearchItem = null;
        }

        private async System.Threading.Tasks.Task TryAddCurrentCardToArmyAsync()
        {
            // Checks run in order, and the first failure shows one message and stops. Uniqueness
            // comes first, then ownership and owned quantity, which are skipped entirely when
            // AllowUnowned is on.
            if (CurrentCard == null) return;
            var card = CurrentCard;

            // Unique Hero/Squad — only one allowed per army
            var unitType = card.UnitType ?? "";
            // Unique types are detected by a case-insensitive substring in UnitType, and
            // duplicates by an exact, case-sensitive name match against existing army entries.
            if (unitType.Contains("Unique Hero", StringComparison.OrdinalIgnoreCase) &&
                ArmyCards.Any(a => a.Name == card.Name))
            {
                await ShowArmyError(card.Name + " is a Unique Hero and is already in your army"); return;
            }
            if (unitType.Contains("Unique Squad", StringComparison.OrdinalIgnoreCase) &&
                ArmyCards.Any(a => a.Name == card.Name))
            {
                await ShowArmyError(card.Name + " is a Unique Squad and is already in your army"); return;
            }

            if (!AllowUnowned)
            {
                if (!card.Owned)
                {
                    await ShowArmyError("You don't own " + card.Name + ". Tick 'Allow unowned cards' to add it anyway."); return;
                }
                // Copies already in the army are counted by name: with Quantity 2 and two copies
                // present, a third is refused.
                var count = ArmyCards.Count(a => a.Name == card.Name);
                if (count >= card.Quantity)
                {
                    await ShowArmyError($"You only own {card.Quantity} of {card.Name}. Tick 'Allow unowned cards' to add more."); return;
                }
            }

            // Bonded is copied into a new list, so later changes to the card's list leave this
            // army entry unchanged.
            ArmyCards.Add(new ArmyCardItem
            {
                Name         = card.Name,
                Cost         = card.Cost,
                RenegadePoints = card.RenegadePoints,
                UseRenegade  = _useRenegadePoints,
                UnitType     = card.UnitType,
                FiguresPerCard = card.FiguresPerCard,
                Bonded       = new System.Collections.Generic.List<string>(card.Bonded)
            });
            RefreshArmyPoints();
        }

        private void RemoveFromArmy(ArmyCardItem item)
        {
            ArmyCards.Remove(item);
            RefreshArmyPoints();
        }

        private void RefreshArmyPoints()
        {
            // PointsUsed and PointsRemaining are computed properties, so raising their names is
            // how bindings learn that the army or its pricing changed.
            this.RaisePropertyChanged(nameof(PointsUsed));
            this.RaisePropertyChanged(nameof(PointsRemaining));
            this.RaisePropertyChanged(nameof(CanAddToArmy));
        }

        private void UpdateBondSuggestions()
        {
            BondSuggestions.Clear();
            // Clearing first means an empty query or no loaded card leaves no stale suggestions on
            // screen.
            if (string.IsNullOrWhiteSpace(BondSearchText) || CurrentCard == null)
            {
                ShowBondSuggestions = false;
                return;
            }

            // Suggestions exclude the current card and names already bonded to it, match anywhere
            // in the name ignoring case, and stop at 8 in _allCards order. Typing "ra" with 20
            // matching cards lists only the first 8.
            var q = BondSearchText.ToLower();
            foreach (var name in _allCards
                .Where(c => c.Name != CurrentCard.Name
                         && !CurrentCard.Bonded.Contains(c.Name)
                         && c.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Name)
                .Take(8))
                BondSuggestions.Add(name);

            ShowBondSuggestions = BondSuggestions.Count > 0;
        }

        private void AddBond(string bondName)
        {
            if (CurrentCard == null) return;
            // Resetting the search text runs UpdateBondSuggestions, which empties the list. The
            // bond is then written, and LoadAllCards reloads so CurrentCard carries the new Bonded
            // list and stays selected by name.
            BondSearchText = "";
            ShowBondSuggestions = false;

            DatabaseService.AddBond(CurrentCard.Name, bondName);
            LoadAllCards();
        }

        private void RemoveBond(string bondName)
        {
            if (CurrentCard == null) return;
            // Follows the same reload path as AddBond: the card list is rebuilt from the database
            // rather than edited in memory.
            DatabaseService.RemoveBond(CurrentCard.Name, bondName);
            LoadAllCards();
        }

        // ── External database ─────────────────────────────────────────────────

        public bool IsExternalDatabase => DatabaseService.IsExternalDatabase;
        public string ExternalDatabaseBanner => "⚠  Viewing external database: " + DatabaseService.ActiveDatabaseName;
        /// <summary>Short label for the window title — shows active package or "My Collection".</summary>
        public string ActiveDatabaseLabel => DatabaseService.ActivePackageName is null
            ? "DB: My Collection" : $"Package: {DatabaseService.ActivePackageName}";

        private void ReturnToMyDatabase()
        {
            // The path is cleared before LoadAllCards so the reload reads through DatabaseService
            // after the switch. The banner properties are raised because they read DatabaseService
            // directly and have no setters.
            DatabaseService.ActiveDbPath = null;
            this.RaisePropertyChanged(nameof(IsExternalDatabase));
            this.RaisePropertyChanged(nameof(ExternalDatabaseBanner));
            LoadAllCards();
        }

        /// <summary>
        /// For callers that changed the active database themselves. It raises the three
        /// DatabaseService-backed labels and then reloads, keeping the current card if one with the
        /// same name passes the filters.
        /// </summary>
        public void NotifyDatabaseChanged()
        {
            this.RaisePropertyChanged(nameof(IsExternalDatabase));
            this.RaisePropertyChanged(nameof(ExternalDatabaseBanner));
            this.RaisePropertyChanged(nameof(ActiveDatabaseLabel));
            LoadAllCards();
        }

        public void Dispose()
        {
            // Releases every cached bitmap and empties the cache, so a later LoadCardImage decodes
            // again rather than reuse a disposed bitmap.
            foreach (var bmp in _imageCache.Values) bmp.Dispose();
            _imageCache.Clear();
        }
    }
}
