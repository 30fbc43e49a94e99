/*
 * Drives an auto-build dialog. On construction it loads allegiance, species, card-name and set
 * options from DatabaseService into rows and lists that the UI binds to, alongside an
 * ArmyConstraints object edited through text and choice properties. When GenerateCommand runs, the
 * current row selections and choice strings are copied into the constraints, and
 * ArmyGeneratorService.Generate produces a GeneratedArmy, which is exposed as a validity flag, a
 * failure message and a preview list. SendToArmyCommand passes a valid army's cards to the
 * view-assigned OnSendToArmy callback and then asks the view to close. Set rows are grouped under
 * wave headers, and checking or unchecking a header changes every set in that wave.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.ViewModels
{
    /// <summary>
    /// Derives from ReactiveObject so the setters below can raise change notifications through
    /// RaiseAndSetIfChanged.
    /// </summary>
    public class AutoBuildViewModel : ReactiveObject
    {
        // ── Constraints (bound to UI) ─────────────────────────────────────────

        private ArmyConstraints _constraints = new ArmyConstraints();
        /// <summary>
        /// The numeric Text properties read the _constraints field directly, so they always reflect
        /// whichever instance is currently assigned.
        /// </summary>
        public ArmyConstraints Constraints
        {
            get => _constraints;
            set => this.RaiseAndSetIfChanged(ref _constraints, value);
        }

        // Filter options — populated from the database on construction
        private ObservableCollection<CheckableRow> _allegianceRows = new();
        public ObservableCollection<CheckableRow> AllegianceRows
        {
            get => _allegianceRows;
            // Only LoadOptionsFromDatabase replaces these rows; Generate reads each row's
            // IsSelected flag.
            private set => this.RaiseAndSetIfChanged(ref _allegianceRows, value);
        }

        private ObservableCollection<CheckableRow> _speciesRows = new();
        public ObservableCollection<CheckableRow> SpeciesRows
        {
            get => _speciesRows;
            private set => this.RaiseAndSetIfChanged(ref _speciesRows, value);
        }

        // All card names for the "exclude card" search box
        private ObservableCollection<string> _allCardNames = new();
        public ObservableCollection<string> AllCardNames
        {
            get => _allCardNames;
            private set => this.RaiseAndSetIfChanged(ref _allCardNames, value);
        }

        /// <summary>
        /// Generate only tests whether SetModeChoice starts with "Include", so a reworded second
        /// option must keep that prefix.
        /// </summary>
        public ObservableCollection<string> SetModeOptions { get; }
            = new ObservableCollection<string> { "Exclude selected sets", "Include only selected sets" };

        /// <summary>
        /// The default must match an entry in SetModeOptions for a bound picker to show it as
        /// selected.
        /// </summary>
        private string _setModeChoice = "Exclude selected sets";
        public string SetModeChoice
        {
            get => _setModeChoice;
            set => this.RaiseAndSetIfChanged(ref _setModeChoice, value);
        }

        private ObservableCollection<SetFilterRow> _setFilterRows = new();
        public ObservableCollection<SetFilterRow> SetFilterRows
        {
            get => _setFilterRows;
            private set => this.RaiseAndSetIfChanged(ref _setFilterRows, value);
        }

        /// <summary>
        /// These strings must match the switch arms in Generate exactly; any other value is treated
        /// as "Both".
        /// </summary>
        public ObservableCollection<string> PublisherOptions { get; }
            = new ObservableCollection<string> { "Both", "Classic only", "Renegade only" };

        private string _publisherChoice = "Both";
        public string PublisherChoice
        {
            get => _publisherChoice;
            set => this.RaiseAndSetIfChanged(ref _publisherChoice, value);
        }

        // Null-safe text for the integer inputs
        public string PointsTargetText
        {
            get => _constraints.PointsTarget.ToString();
            set
            {
                // Text such as "12" or "-5" is stored as parsed, blank or whitespace resets the
                // value to 0, and other text such as "4a" leaves the old value. The notification
                // is raised in every case so a bound box can re-read the stored number.
                if (int.TryParse(value, out int v)) _constraints.PointsTarget = v;
                else if (string.IsNullOrWhiteSpace(value)) _constraints.PointsTarget = 0;
                this.RaisePropertyChanged(nameof(PointsTargetText));
            }
        }
        public string FigureLimitText
        {
            get => _constraints.FigureLimit.ToString();
            set
            {
                // Same parse rules as PointsTargetText: valid integers are stored, blank becomes
                // 0, and anything else keeps the previous limit.
                if (int.TryParse(value, out int v)) _constraints.FigureLimit = v;
                else if (string.IsNullOrWhiteSpace(value)) _constraints.FigureLimit = 0;
                this.RaisePropertyChanged(nameof(FigureLimitText));
            }
        }
        public string HeroCountText
        {
            get => _constraints.HeroCount.ToString();
            set
            {
                // Same parse rules as PointsTargetText.
                if (int.TryParse(value, out int v)) _constraints.HeroCount = v;
                else if (string.IsNullOrWhiteSpace(value)) _constraints.HeroCount = 0;
                this.RaisePropertyChanged(nameof(HeroCountText));
            }
        }
        public string BondingHeroCountText
        {
            get => _constraints.BondingHeroCount.ToString();
            set
            {
                // Same parse rules as PointsTargetText.
                if (int.TryParse(value, out int v)) _constraints.BondingHeroCount = v;
                else if (string.IsNullOrWhiteSpace(value)) _constraints.BondingHeroCount = 0;
                this.RaisePropertyChanged(nameof(BondingHeroCountText));
            }
        }

        // ── Excluded cards ────────────────────────────────────────────────────

        private string _excludeSearchText = "";
        public string ExcludeSearchText
        {
            get => _excludeSearchText;
            set => this.RaiseAndSetIfChanged(ref _excludeSearchText, value);
        }

        // ── Generation result ─────────────────────────────────────────────────

        private GeneratedArmy? _generatedArmy;
        public GeneratedArmy? GeneratedArmy
        {
            get => _generatedArmy;
            private set
            {
                this.RaiseAndSetIfChanged(ref _generatedArmy, value);
                // HasGeneratedArmy is computed, so its notification is raised by hand on every
                // assignment, even when the value did not change.
                this.RaisePropertyChanged(nameof(HasGeneratedArmy));
            }
        }
        /// <summary>
        /// False both when no army exists yet and when the last result is invalid.
        /// </summary>
        public bool HasGeneratedArmy => GeneratedArmy?.IsValid == true;

        private bool _hasGenerationAttempted;
        /// <summary>
        /// Set to true by the first Generate call and never reset in this class.
        /// </summary>
        public bool HasGenerationAttempted
        {
            get => _hasGenerationAttempted;
            private set => this.RaiseAndSetIfChanged(ref _hasGenerationAttempted, value);
        }

        /// <summary>
        /// Empty when the last result was valid or null; otherwise holds the invalid army's
        /// Summary.
        /// </summary>
        private string _lastFailureMessage = "";
        public string LastFailureMessage
        {
            get => _lastFailureMessage;
            private set => this.RaiseAndSetIfChanged(ref _lastFailureMessage, value);
        }

        private List<ArmyCardItem> _generatedPreview = new();
        /// <summary>
        /// A fresh list is assigned on each Generate because a plain List raises no change
        /// notifications when its contents change.
        /// </summary>
        public List<ArmyCardItem> GeneratedPreview
        {
            get => _generatedPreview;
            private set => this.RaiseAndSetIfChanged(ref _generatedPreview, value);
        }

        // ── Commands ──────────────────────────────────────────────────────────

        public ReactiveCommand<Unit, Unit> GenerateCommand { get; }
        public ReactiveCommand<Unit, Unit> AddExcludeCommand { get; }
        public ReactiveCommand<string, Unit> RemoveExcludeCommand { get; }
        public ReactiveCommand<Unit, Unit> SendToArmyCommand { get; }

        /// <summary>
        /// Set by the view/code-behind to handle moving generated cards into the army list.
        /// Called with the list of generated cards when the user confirms.
        /// </summary>
        public Func<List<CardData>, Task>? OnSendToArmy { get; set; }

        /// <summary>Set by the view to close the dialog.</summary>
        public Action? RequestClose { get; set; }

        // ── Construction ──────────────────────────────────────────────────────

        public AutoBuildViewModel()
        {
            // Options are queried synchronously before the commands are created, so the rows exist
            // when the view first binds.
            LoadOptionsFromDatabase();

            GenerateCommand = ReactiveCommand.Create(Generate);
            AddExcludeCommand = ReactiveCommand.Create(AddExclude);
            RemoveExcludeCommand = ReactiveCommand.Create<string>(RemoveExclude);
            SendToArmyCommand = ReactiveCommand.CreateFromTask(SendToArmy);
        }

        private void LoadOptionsFromDatabase()
        {
            // Allegiance options
            var allegiances = DatabaseService.GetDistinctValues("allegiance");
            // "All" entries are removed, compared case-insensitively, so they never appear as
            // selectable rows.
            allegiances.RemoveAll(x => x.Equals("All", StringComparison.OrdinalIgnoreCase));
            AllegianceRows = new ObservableCollection<CheckableRow>(
                allegiances.Select(a => new CheckableRow
                {
                    Label = a
                }));

            // Species options
            var species = DatabaseService.GetDistinctValues("species");
            species.RemoveAll(x => x.Equals("All", StringComparison.OrdinalIgnoreCase));
            SpeciesRows = new ObservableCollection<CheckableRow>(
                species.Select(s => new CheckableRow
                {
                    Label = s
                }));

            // All card names for the exclude search
            var allCards = DatabaseService.GetAllCards();
            // Names are sorted with the default string ordering, and duplicate names are kept.
            AllCardNames = new ObservableCollection<string>(
                allCards.Select(c => c.Name).OrderBy(n => n));

            BuildSetFilterRows();
        }

        private void BuildSetFilterRows()
        {
            var sets = DatabaseService.GetDistinctValues("set_name");
            sets.RemoveAll(x => x.Equals("All", StringComparison.OrdinalIgnoreCase));
            // Sets are ordered by their wave sort key, then alphabetically among sets with the
            // same key.
            var orderedSets = sets
                .OrderBy(SetWaveData.GetSortOrder)
                .ThenBy(s => s)
                .ToList();

            var rows = new ObservableCollection<SetFilterRow>();
            // Starts as a string that no ordinary wave label equals, so the first set gets a
            // header.
            string currentWave = "\0";
            foreach (var set in orderedSets)
            {
                var wave = SetWaveData.GetWaveLabel(set);
                if (string.IsNullOrWhiteSpace(wave)) wave = "Other";
                // A header is emitted whenever the label changes between consecutive sets; for
                // sets A and B in Wave 1 followed by C in Wave 2, the rows are header Wave 1, A,
                // B, header Wave 2, C. This relies on the sort keeping each wave's sets together;
                // otherwise a wave gets a second header.
                if (!string.Equals(wave, currentWave, StringComparison.Ordinal))
                {
                    rows.Add(new SetFilterRow { IsHeader = true, WaveLabel = wave });
                    currentWave = wave;
                }
                rows.Add(new SetFilterRow { SetName = set, WaveLabel = wave });
            }

            // Wire each header's IsSelected to cascade to its children.
            foreach (var header in rows.Where(r => r.IsHeader))
            {
                // The label is copied into a local so that each handler targets its own header's
                // wave.
                var wave = header.WaveLabel;
                header.PropertyChanged += (sender, e) =>
                {
                    // Only changes to IsSelected are cascaded; other property changes on the
                    // header are ignored.
                    if (e.PropertyName == nameof(SetFilterRow.IsSelected))
                        ApplyWaveSelection(wave, ((SetFilterRow)sender!).IsSelected);
                };
            }

            // ApplyWaveSelection walks SetFilterRows, so the handlers affect this collection once
            // it is assigned here.
            SetFilterRows = rows;
        }

        /// <summary>
        /// Sets every non-header row in the wave to the header's state. Checking a single child
        /// never updates its header.
        /// </summary>
        private void ApplyWaveSelection(string waveLabel, bool selected)
        {
            foreach (var r in SetFilterRows)
            {
                if (!r.IsHeader && r.WaveLabel == waveLabel)
                    r.IsSelected = selected;
            }
        }

        // ── Command handlers ──────────────────────────────────────────────────

        private void Generate()
        {
            // Sync current row-selections into the constraints object.
            Constraints.SelectedSets = SetFilterRows
                .Where(r => !r.IsHeader && r.IsSelected)
                .Select(r => r.SetName)
                .ToList();
            // These lists are rebuilt from the rows on each run, so checkbox changes reach the
            // constraints only when Generate runs.
            Constraints.Allegiances = AllegianceRows
                .Where(r => r.IsSelected).Select(r => r.Label).ToList();
            Constraints.Species = SpeciesRows
                .Where(r => r.IsSelected).Select(r => r.Label).ToList();
            // Any choice starting with "Include" means include-only; everything else, including an
            // unexpected string, means exclude.
            Constraints.SetMode = SetModeChoice.StartsWith("Include", StringComparison.OrdinalIgnoreCase)
                ? SetFilterMode.IncludeOnlySelected : SetFilterMode.ExcludeSelected;
            Constraints.PublisherFilter = PublisherChoice switch
            {
                "Classic only" => "Classic",
                "Renegade only" => "Renegade",
                _ => "Both"
            };
            // Saved settings are reloaded on every run, so a changed points preference applies to
            // the next generation.
            Constraints.UseRenegadePoints = AppSettings.Load().UseRenegadePoints;

            GeneratedArmy = ArmyGeneratorService.Generate(Constraints);
            HasGenerationAttempted = true;

            // A null result gives an empty message, and the next statement gives an empty preview.
            LastFailureMessage = GeneratedArmy is { IsValid: false } ? GeneratedArmy.Summary : "";
            // Each preview item copies the card's fields and takes the renegade-points flag from
            // the constraints used for this run.
            GeneratedPreview = GeneratedArmy?.Cards
                .Select(c => new ArmyCardItem
                {
                    Name            = c.Name,
                    Cost            = c.Cost,
                    RenegadePoints  = c.RenegadePoints,
                    UseRenegade     = Constraints.UseRenegadePoints,
                    UnitType        = c.UnitType,
                    FiguresPerCard  = c.FiguresPerCard,
                })
                .ToList() ?? new List<ArmyCardItem>();
        }

        private void AddExclude()
        {
            // Blank input is ignored, and the search text is left as typed.
            if (string.IsNullOrWhiteSpace(ExcludeSearchText)) return;
            var name = ExcludeSearchText.Trim();
            // The duplicate check ignores case, but the name is stored with the casing the user
            // typed. It is not checked against AllCardNames.
            if (!Constraints.ExcludedCardNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                Constraints.ExcludedCardNames.Add(name);
            // Cleared through the property so a bound search box empties.
            ExcludeSearchText = "";
        }

        private void RemoveExclude(string name)
        {
            // Only the first case-insensitive match is removed; a name that is not in the list is
            // a no-op.
            var idx = Constraints.ExcludedCardNames
                .ToList().FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) Constraints.ExcludedCardNames.RemoveAt(idx);
        }

        private async Task SendToArmy()
        {
            // Does nothing when there is no army, when the army is invalid or when the view has
            // not assigned a callback.
            if (GeneratedArmy?.IsValid != true || OnSendToArmy == null) return;
            await OnSendToArmy(GeneratedArmy.Cards);
            // The close request runs only after the callback's task completes; if the callback
            // throws, the dialog stays open.
            RequestClose?.Invoke();
        }
    }
}
