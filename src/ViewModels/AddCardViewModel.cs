/*
 * Backs a card form that either creates a new card or, when given an existing CardData, edits that
 * card and can delete it. The constructor copies the card into backing fields without raising
 * notifications, then loads its image and caches all card names and set names from the database.
 * The view binds to the properties and drives the commands, and it supplies the dialog,
 * file-picker and close callbacks; a callback left null is skipped or ends the flow, depending on
 * the flow. OCR scans merge into the form through ApplyOcrResult. Save writes the card row,
 * rewrites its abilities and applies bond differences against the bonds captured at load, then
 * raises OnSaved and RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Avalonia.Media.Imaging;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.ViewModels
{
    public partial class AddCardViewModel : ReactiveObject
    {
        /// <summary>
        /// Fixed at construction by whether a card was passed; it decides Title, whether Save
        /// inserts a new row first, and whether Delete does anything.
        /// </summary>
        public bool IsEditMode { get; }
        /// <summary>
        /// Stays 0 for a new card; Save passes it to the name and image clash checks so the card
        /// does not clash with itself, and uses it as the row id when editing.
        /// </summary>
        private int _editCardId = 0;
        /// <summary>
        /// Save runs the image file name clash check only when ImagePath no longer equals this
        /// loaded path.
        /// </summary>
        private string _originalImagePath = "";

        public string Title => IsEditMode ? "Edit Card" : "Add Card";

        // Fields
        private string _name = "";
        /// <summary>
        /// Each simple property raises a change notification only when the value actually changes;
        /// the constructor writes the backing fields directly, so loading a card raises none.
        /// </summary>
        public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

        private string _allegiance = "";
        public string Allegiance { get => _allegiance; set => this.RaiseAndSetIfChanged(ref _allegiance, value); }

        private string _setName = "";
        public string SetName { get => _setName; set => this.RaiseAndSetIfChanged(ref _setName, value); }

        private string _unitType = "";
        public string UnitType { get => _unitType; set => this.RaiseAndSetIfChanged(ref _unitType, value); }

        private string _cardClass = "";
        public string CardClass { get => _cardClass; set => this.RaiseAndSetIfChanged(ref _cardClass, value); }

        private string _species = "";
        public string Species { get => _species; set => this.RaiseAndSetIfChanged(ref _species, value); }

        private string _personality = "";
        public string Personality { get => _personality; set => this.RaiseAndSetIfChanged(ref _personality, value); }

        private string _size = "";
        public string Size { get => _size; set => this.RaiseAndSetIfChanged(ref _size, value); }

        private int _cost = 0;
        public int Cost { get => _cost; set => this.RaiseAndSetIfChanged(ref _cost, value); }

        /// <summary>
        /// Null means no renegade points, and Save then writes DBNull to renegade_points.
        /// </summary>
        private int? _renegadePoints;
        public string RenegadePointsText
        {
            // Exposed as text so that an empty box can map to null; a null value displays as an
            // empty string.
            get => _renegadePoints?.ToString() ?? "";
            set
            {
                // Blank input clears the value, and input that fails int parsing leaves the
                // previous value, e.g. typing "12a" over 12 keeps 12. The notification is raised
                // in every case so bindings can re-read the stored value.
                if (string.IsNullOrWhiteSpace(value)) _renegadePoints = null;
                else if (int.TryParse(value.Trim(), out var v)) _renegadePoints = v;
                this.RaisePropertyChanged(nameof(RenegadePointsText));
            }
        }

        private int _life = 0;
        public int Life { get => _life; set => this.RaiseAndSetIfChanged(ref _life, value); }

        private int _move = 0;
        public int Move { get => _move; set => this.RaiseAndSetIfChanged(ref _move, value); }

        private int _range = 0;
        public int Range { get => _range; set => this.RaiseAndSetIfChanged(ref _range, value); }

        private int _attack = 0;
        public int Attack { get => _attack; set => this.RaiseAndSetIfChanged(ref _attack, value); }

        private int _defence = 0;
        public int Defence { get => _defence; set => this.RaiseAndSetIfChanged(ref _defence, value); }

        private bool _isCustom = false;
        public bool IsCustom { get => _isCustom; set => this.RaiseAndSetIfChanged(ref _isCustom, value); }

        /// <summary>
        /// A new card starts at one figure per card.
        /// </summary>
        private int _figuresPerCard = 1;
        public int FiguresPerCard { get => _figuresPerCard; set => this.RaiseAndSetIfChanged(ref _figuresPerCard, value); }

        private string _imagePath = "";
        public string ImagePath { get => _imagePath; set => this.RaiseAndSetIfChanged(ref _imagePath, value); }

        /// <summary>
        /// IsClassic and IsRenegade are derived from this code, 1 and 2 respectively, with 0
        /// meaning neither.
        /// </summary>
        private int _publisher = 0;
        public int Publisher
        {
            get => _publisher;
            set
            {
                // Both derived flags read _publisher, so they are re-announced on every set.
                this.RaiseAndSetIfChanged(ref _publisher, value);
                this.RaisePropertyChanged(nameof(IsClassic));
                this.RaisePropertyChanged(nameof(IsRenegade));
            }
        }

        public bool IsClassic
        {
            get => _publisher == 1;
            // Radio-button style: setting true selects this publisher, while setting false only
            // resets to 0 when this one is selected. With Publisher at 2, IsClassic = false does
            // nothing, but IsRenegade = false sets 0.
            set { if (value) Publisher = 1; else if (_publisher == 1) Publisher = 0; }
        }

        public bool IsRenegade
        {
            get => _publisher == 2;
            set { if (value) Publisher = 2; else if (_publisher == 2) Publisher = 0; }
        }
        /// <summary>
        /// Decoded by LoadImageFromPath; null whenever the path is blank, missing or unreadable.
        /// </summary>
        private Avalonia.Media.Imaging.Bitmap? _currentCardImage;
        public Avalonia.Media.Imaging.Bitmap? CurrentCardImage
        {
            get => _currentCardImage;
            private set => this.RaiseAndSetIfChanged(ref _currentCardImage, value);
        }

        private bool _hasCardImage;
        public bool HasCardImage
        {
            get => _hasCardImage;
            // CanScan depends on this flag, so it is re-announced here.
            private set { this.RaiseAndSetIfChanged(ref _hasCardImage, value); this.RaisePropertyChanged(nameof(CanScan)); }
        }

        private bool _isScanning;
        public bool IsScanning
        {
            get => _isScanning;
            // Scanning also drives IsBusy, so the busy indicator follows the scan; Save sets
            // IsBusy on its own.
            set { this.RaiseAndSetIfChanged(ref _isScanning, value); this.RaisePropertyChanged(nameof(CanScan)); IsBusy = value; }
        }

        /// <summary>
        /// A scan needs a loaded image and no scan already running.
        /// </summary>
        public bool CanScan => HasCardImage && !IsScanning;

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; set => this.RaiseAndSetIfChanged(ref _isBusy, value); }

        private string _scanStatus = "";
        public string ScanStatus { get => _scanStatus; set => this.RaiseAndSetIfChanged(ref _scanStatus, value); }

        // Collections
        public ObservableCollection<AbilityEditItem> Abilities { get; } = new();
        /// <summary>
        /// Current bond names; Save compares them with _originalBonds to work out which bonds to
        /// add and which to remove.
        /// </summary>
        public ObservableCollection<string> SelectedBonds { get; } = new();
        /// <summary>
        /// Snapshot of the bonds at load time, filled once in the constructor and never changed
        /// afterwards.
        /// </summary>
        private readonly List<string> _originalBonds = new();

        /// <summary>
        /// Matches resolved from scanned bond phrases; candidates marked Confirmed are added as
        /// bonds on Save. The collection is replaced whole, so the setter raises the change.
        /// </summary>
        private ObservableCollection<BondSuggestion> _bondSuggestions = new();
        public ObservableCollection<BondSuggestion> BondSuggestions
        {
            get => _bondSuggestions;
            private set => this.RaiseAndSetIfChanged(ref _bondSuggestions, value);
        }

        /// <summary>
        /// At most eight matches for BondSearchText, replaced with a new collection on every
        /// search.
        /// </summary>
        private ObservableCollection<string> _bondSearchResults = new();
        public ObservableCollection<string> BondSearchResults
        {
            get => _bondSearchResults;
            private set => this.RaiseAndSetIfChanged(ref _bondSearchResults, value);
        }

        /// <summary>
        /// Filled once by LoadSetNameOptions as a sorted, case-insensitively distinct list.
        /// </summary>
        private ObservableCollection<string> _setNameOptions = new();
        public ObservableCollection<string> SetNameOptions
        {
            get => _setNameOptions;
            private set => this.RaiseAndSetIfChanged(ref _setNameOptions, value);
        }

        string _bondSearchText = "";
        public string BondSearchText
        {
            get => _bondSearchText;
            set
            {
                // Each edit reruns the search; AddBond clears the text, which empties the results
                // through this setter.
                this.RaiseAndSetIfChanged(ref _bondSearchText, value);
                UpdateBondSearchResults(value);
            }
        }

        /// <summary>
        /// Loaded once at construction and filtered in memory by the bond search, so cards added
        /// later do not show up here.
        /// </summary>
        List<string> _allCardNames = new();

        // UI callbacks
        public Func<string, string, System.Threading.Tasks.Task<bool>>? ConfirmAsync { get; set; }
        /// <summary>
        /// Expected to return the chosen file path, or null when nothing was picked.
        /// </summary>
        public Func<System.Threading.Tasks.Task<string?>>? OpenFileAsync { get; set; }
        public Func<string, string, System.Threading.Tasks.Task>? ShowMessage { get; set; }
        /// <summary>
        /// Runs after a successful save or delete, before RequestClose.
        /// </summary>
        public Action? OnSaved { get; set; }
        public Action? RequestClose { get; set; }

        /// <summary>
        /// Set to the trimmed name just before OnSaved runs, so that handler can read it.
        /// </summary>
        public string? LastSavedName { get; private set; }

        /// <summary>
        /// Called when the set name has no stored metadata; the returned saved flag decides whether
        /// the rest of the tuple is stored.
        /// </summary>
        public Func<string, System.Threading.Tasks.Task<(bool saved, string label, string releaseDate, string waveNumber, double sortOrder)>>? PromptNewSet { get; set; }

        public ReactiveCommand<Unit, Unit> AddAbilityCommand { get; }
        public ReactiveCommand<string, Unit> AddBondCommand { get; }
        public ReactiveCommand<string, Unit> RemoveBondCommand { get; }
        public ReactiveCommand<Unit, Unit> BrowseImageCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>
        /// A null card puts the form in add mode with the default field values.
        /// </summary>
        public AddCardViewModel(CardData? card = null)
        {
            IsEditMode = card != null;

            if (card != null)
            {
                _editCardId = card.Id;
                _name = card.Name;
                _allegiance = card.Allegiance;
                _setName = card.SetName;
                _unitType = card.UnitType;
                _cardClass = card.CardClass;
                _species = card.Species;
                _personality = card.Personality;
                _size = card.Size;
                _cost = card.Cost;
                _life = card.Life;
                _move = card.Move;
                _range = card.Range;
                _attack = card.Attack;
                _defence = card.Defence;
                _isCustom = card.IsCustom;
                _publisher = card.Publisher;
                _figuresPerCard = card.FiguresPerCard;
                _renegadePoints = card.RenegadePoints;
                _imagePath = card.ImagePath;
                _originalImagePath = card.ImagePath;

                // Abilities become editable items; their RemoveCommand is wired later by
                // WireAbilityCommands.
                foreach (var a in card.Abilities)
                    Abilities.Add(new AbilityEditItem { Name = a.Name, Description = a.Description });
                foreach (var b in card.Bonded)
                    SelectedBonds.Add(b);
                // Kept separate from SelectedBonds so that edits to the bound collection leave the
                // snapshot intact.
                _originalBonds.AddRange(card.Bonded);

                // Decodes the stored image now, so HasCardImage and CanScan are correct when the
                // form opens.
                LoadImageFromPath(_imagePath);
            }

            LoadAllCardNames();
            LoadSetNameOptions();
            // Must run after the loaded abilities are added, since it wires only the items already
            // present.
            WireAbilityCommands();

            AddAbilityCommand = ReactiveCommand.Create(AddAbility);
            AddBondCommand = ReactiveCommand.Create<string>(AddBond);
            RemoveBondCommand = ReactiveCommand.Create<string>(RemoveBond);
            BrowseImageCommand = ReactiveCommand.CreateFromTask(BrowseImage);
            SaveCommand = ReactiveCommand.CreateFromTask(Save);
            DeleteCommand = ReactiveCommand.CreateFromTask(Delete);
            // Cancel just asks the view to close; nothing is written.
            CancelCommand = ReactiveCommand.Create(() => RequestClose?.Invoke());
        }

        void AddAbility()
        {
            var item = new AbilityEditItem();
            // The lambda captures this item, so the command removes exactly this entry even after
            // others move.
            item.RemoveCommand = ReactiveCommand.Create(() => { Abilities.Remove(item); });
            Abilities.Add(item);
        }

        void WireAbilityCommands()
        {
            // Gives loaded items the same remove behaviour AddAbility gives new ones.
            foreach (var item in Abilities)
                item.RemoveCommand = ReactiveCommand.Create(() => { Abilities.Remove(item); });
        }

        /// <summary>
        /// Any database failure is swallowed, keeping whatever names were read so far; bond search
        /// then simply shows fewer or no results instead of the constructor throwing.
        /// </summary>
        void LoadAllCardNames()
        {
            try
            {
                using var conn = DatabaseService.GetConnection();
                var cmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT name FROM cards ORDER BY name ASC", conn);
                using var r = cmd.ExecuteReader();
                while (r.Read()) _allCardNames.Add(r.GetString(0));
            }
            catch { }
        }

        void LoadSetNameOptions()
        {
            // Populate from the set-wave data so the user has a complete dropdown
            // even before they've saved anything locally. Also union in distinct
            // values already present on the cards table — catches custom
            // set names the user has typed in the past that aren't in the wave.
            var seen = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set data names go in first, so with the case-insensitive set their casing wins
            // over a database value differing only in case; the database value "All" is excluded.
            foreach (var name in SetWaveData.GetAllSetNames())
                if (!string.IsNullOrWhiteSpace(name)) seen.Add(name);
            foreach (var name in DatabaseService.GetDistinctValues("set_name"))
                if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, "All", StringComparison.OrdinalIgnoreCase))
                    seen.Add(name);
            SetNameOptions = new ObservableCollection<string>(seen);
        }

        void UpdateBondSearchResults(string text)
        {
            // A blank search clears the results instead of matching every name.
            if (string.IsNullOrWhiteSpace(text))
            {
                BondSearchResults = new();
                return;
            }

            // Matching is case-insensitive, but the exclusions of already selected bonds and the
            // card's own current Name use exact string equality.
            var results = _allCardNames
                .Where(n => n.Contains(text, StringComparison.OrdinalIgnoreCase)
                         && !SelectedBonds.Contains(n)
                         && n != Name)
                .Take(8)
                .ToList();

            // Because names load with ORDER BY name, Take(8) keeps the first eight matches
            // alphabetically.
            BondSearchResults = new ObservableCollection<string>(results);
        }

        /// <summary>
        /// Blank names and exact duplicates are ignored; the search text is cleared either way.
        /// </summary>
        void AddBond(string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && !SelectedBonds.Contains(name))
                SelectedBonds.Add(name);
            BondSearchText = "";
        }

        /// <summary>
        /// Removes only an exact match; Save later turns a removed original bond into a RemoveBond
        /// call.
        /// </summary>
        void RemoveBond(string name) => SelectedBonds.Remove(name);

        async System.Threading.Tasks.Task BrowseImage()
        {
            // With no picker wired, browsing does nothing; a cancelled pick or a path that no
            // longer exists leaves the current image untouched.
            if (OpenFileAsync == null) return;
            var path = await OpenFileAsync();
            if (path != null && System.IO.File.Exists(path))
            {
                ImagePath = path;
                LoadImageFromPath(path);
            }
        }
        /// <summary>
        /// Decodes ImagePath again, e.g. after the file on disk has changed.
        /// </summary>
        public void ReloadCurrentImage()
        {
            LoadImageFromPath(ImagePath);
        }

        /// <summary>
        /// A blank or missing path and a decoding failure all end in the no-image state, which also
        /// disables scanning through HasCardImage.
        /// </summary>
        void LoadImageFromPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                CurrentCardImage = null;
                HasCardImage = false;
                return;
            }
            try
            {
                CurrentCardImage = new Avalonia.Media.Imaging.Bitmap(path);
                HasCardImage = true;
            }
            catch
            {
                CurrentCardImage = null;
                HasCardImage = false;
            }
        }

        /// <summary>
        /// Apply OCR-scanned values to form fields. Only overwrites fields that have actual data from OCR.
        /// </summary>
        public void ApplyOcrResult(OcrResult r)
        {
            DebugLog.Log($"[APPLY] called. r ints: cost={r.Cost} life={r.Life} move={r.Move} range={r.Range} attack={r.Attack} defence={r.Defence}");
            // Numbers are only taken when positive, so a scanned 0 never replaces a value: OCR
            // Range 0 keeps the current range.
            if (!string.IsNullOrWhiteSpace(r.Name)) Name = r.Name;
            if (!string.IsNullOrWhiteSpace(r.Allegiance)) Allegiance = r.Allegiance;
            if (!string.IsNullOrWhiteSpace(r.SetName)) SetName = r.SetName;
            if (!string.IsNullOrWhiteSpace(r.Type)) UnitType = r.Type;
            if (!string.IsNullOrWhiteSpace(r.Class)) CardClass = r.Class;
            if (!string.IsNullOrWhiteSpace(r.Species)) Species = r.Species;
            if (!string.IsNullOrWhiteSpace(r.Personality)) Personality = r.Personality;
            if (!string.IsNullOrWhiteSpace(r.Size)) Size = r.Size;
            if (r.Cost > 0) Cost = r.Cost;
            if (r.Life > 0) Life = r.Life;
            if (r.Move > 0) Move = r.Move;
            if (r.Range > 0) Range = r.Range;
            if (r.Attack > 0) Attack = r.Attack;
            if (r.Defence > 0) Defence = r.Defence;

            DebugLog.Log($"[APPLY] after set, VM props: cost={Cost} life={Life} move={Move} range={Range} attack={Attack} defence={Defence}");
            // Abilities are replaced as a whole, and only when OCR found at least one; these items
            // bypass AddAbility, so their RemoveCommand is wired here.
            if (r.Abilities.Count > 0)
            {
                Abilities.Clear();
                foreach (var a in r.Abilities)
                {
                    var item = new AbilityEditItem { Name = a.Name, Description = a.Description };
                    item.RemoveCommand = ReactiveCommand.Create(() => { Abilities.Remove(item); });
                    Abilities.Add(item);
                }
            }

            // Bond names read directly from the card are merged in; existing bonds are never
            // removed by a scan.
            foreach (var part in r.BondsWith.Concat(r.BondsWithSquad))
            {
                if (!string.IsNullOrWhiteSpace(part) && !SelectedBonds.Contains(part))
                    SelectedBonds.Add(part);
            }

            // Resolve the scanned bond phrases against the DB
            if (r.Bonds?.Count > 0)
            {
                // Runs after the OCR name has been applied, so resolution uses the scanned name
                // when there was one.
                var suggestions = BondResolutionService.ResolveBonds(r.Bonds, Name);
                BondSuggestions = new System.Collections.ObjectModel.ObservableCollection<BondSuggestion>(suggestions);
            }
        }

        private async System.Threading.Tasks.Task Save()
        {
            var name = Name.Trim();
            // A blank trimmed name, or a name already used by a card other than this id, stops the
            // save; the message appears only if ShowMessage is set.
            string? problem = name == "" ? "Please enter a card name."
                : DatabaseService.CardNameExists(name, _editCardId) ? $"A card named '{name}' already exists." : null;
            if (problem != null)
            {
                if (ShowMessage != null) await ShowMessage(problem, "Cannot Save");
                return;
            }

            // Declining the new-set prompt does not stop the save; the card is still written with
            // the typed set name.
            if (!DatabaseService.SetMetadataExists(SetName) && PromptNewSet != null)
            {
                var (saved, label, releaseDate, waveNumber, sortOrder) = await PromptNewSet(SetName.Trim());
                if (saved) DatabaseService.AddSetMetadata(SetName, sortOrder, label, releaseDate, waveNumber);
            }

            // With no ConfirmAsync the save goes ahead despite a clash; a declined confirmation
            // ends it before anything is written.
            var clash = ImagePath != _originalImagePath ? DatabaseService.FindImageNameClash(name, _editCardId) : null;
            if (clash != null && ConfirmAsync != null && !await ConfirmAsync(
                    $"The image will be stored as '{DatabaseService.PredictImageFileName(name, ImagePath)}', the same file name as the image of '{clash}', which it would replace.\n\nSave anyway?",
                    "Image Name Clash"))
                return;

            // Cleared in the finally block, so the busy state ends on both success and failure.
            IsBusy = true;
            try
            {
                // The image is imported first, and the returned path, not ImagePath, is what
                // image_path stores.
                string storedImage = DatabaseService.ImportCardImage(ImagePath, name);
                using var conn = DatabaseService.GetConnection();
                int id = _editCardId;
                // A new card gets a minimal row with a fresh uuid, then the same UPDATE fills
                // every column, so add and edit share one write path.
                if (!IsEditMode)
                {
                    var ins = new Microsoft.Data.Sqlite.SqliteCommand("INSERT INTO cards (name, uuid) VALUES ($n, $u); SELECT last_insert_rowid();", conn);
                    ins.Parameters.AddWithValue("$n", name);
                    ins.Parameters.AddWithValue("$u", Guid.NewGuid().ToString());
                    id = Convert.ToInt32(ins.ExecuteScalar());
                }

                var upd = new Microsoft.Data.Sqlite.SqliteCommand(@"UPDATE cards SET name=$n, allegiance=$a, set_name=$s, type=$t,
                    class=$c, species=$sp, personality=$p, size=$sz, cost=$cost, life=$l, move=$m, range=$r, attack=$at,
                    defence=$d, renegade_points=$rp, publisher=$pub, custom=$cu, figures_per_card=$f, image_path=$img WHERE id=$id", conn);
                // Pairs each parameter name with its value; a null value, such as empty renegade
                // points, is sent as DBNull.
                foreach (var (key, value) in new (string, object?)[] {
                    ("$n", name), ("$a", Allegiance.Trim()), ("$s", SetName.Trim()), ("$t", UnitType.Trim()), ("$c", CardClass.Trim()),
                    ("$sp", Species.Trim()), ("$p", Personality.Trim()), ("$sz", Size.Trim()), ("$cost", Cost), ("$l", Life),
                    ("$m", Move), ("$r", Range), ("$at", Attack), ("$d", Defence), ("$rp", _renegadePoints), ("$pub", Publisher),
                    ("$cu", IsCustom ? 1 : 0), ("$f", FiguresPerCard), ("$img", storedImage), ("$id", id) })
                    upd.Parameters.AddWithValue(key, value ?? DBNull.Value);
                upd.ExecuteNonQuery();

                // Abilities are rewritten wholesale: delete all, then insert the kept items in
                // list order. Items whose name and description are both blank are dropped without
                // leaving gaps, e.g. A, blank, B get order_num 0 and 1.
                var delAb = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM abilities WHERE card_id=$id", conn);
                delAb.Parameters.AddWithValue("$id", id);
                delAb.ExecuteNonQuery();
                int order = 0;
                foreach (var a in Abilities.Where(a => !string.IsNullOrWhiteSpace(a.Name) || !string.IsNullOrWhiteSpace(a.Description)))
                {
                    var abCmd = new Microsoft.Data.Sqlite.SqliteCommand(
                        "INSERT INTO abilities (card_id, order_num, name, description) VALUES ($id, $o, $n, $d)", conn);
                    abCmd.Parameters.AddWithValue("$id", id);
                    abCmd.Parameters.AddWithValue("$o", order++);
                    abCmd.Parameters.AddWithValue("$n", a.Name.Trim());
                    abCmd.Parameters.AddWithValue("$d", a.Description.Trim());
                    abCmd.ExecuteNonQuery();
                }

                // Additions are selected bonds plus confirmed suggestion candidates, deduplicated
                // case-insensitively, minus the originals; removals are originals no longer
                // selected. Originals X, Y, selection Y, Z and a confirmed W add Z and W and
                // remove X.
                var bonds = SelectedBonds.Concat(BondSuggestions.SelectMany(s => s.Candidates).Where(c => c.Confirmed).Select(c => c.CardName));
                foreach (var b in bonds.Distinct(StringComparer.OrdinalIgnoreCase).Except(_originalBonds, StringComparer.OrdinalIgnoreCase).ToList())
                    DatabaseService.AddBond(name, b);
                foreach (var b in _originalBonds.Except(SelectedBonds, StringComparer.OrdinalIgnoreCase).ToList())
                    DatabaseService.RemoveBond(name, b);

                // Runs only after every write above has succeeded, followed by the change log
                // entry.
                DatabaseService.TouchCard(conn, id);
                DatabaseService.LogChange(IsEditMode ? "edit" : "add", (IsEditMode ? "Card edited: " : "Card added: ") + name);
            }
            catch (Exception ex)
            {
                // Returning here skips OnSaved and RequestClose, so the form stays open with its
                // values for another try.
                if (ShowMessage != null)
                    await ShowMessage("Save failed: " + ex.Message, "Error");
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // Reached only when every write succeeded.
            LastSavedName = name;
            OnSaved?.Invoke();
            RequestClose?.Invoke();
        }

        private async System.Threading.Tasks.Task Delete()
        {
            // Only an existing card can be deleted, and only when a confirmation dialog is
            // available.
            if (IsEditMode == false) return;
            if (ConfirmAsync == null) return;

            var confirmed = await ConfirmAsync($"Permanently delete '{Name}'?\n\nThis cannot be undone.", "Delete Card");
            if (!confirmed) return;

            try
            {
                using var conn = DatabaseService.GetConnection();
                // Get uuid before deleting so we can track it
                var uuidCmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT uuid, name FROM cards WHERE id=$id", conn);
                uuidCmd.Parameters.AddWithValue("$id", _editCardId);
                // Both stay empty when no row matches the id, in which case no deletions entry is
                // written.
                string uuid = "", cardName = "";
                using (var uuidReader = uuidCmd.ExecuteReader())
                {
                    if (uuidReader.Read())
                    {
                        uuid = uuidReader["uuid"]?.ToString() ?? "";
                        cardName = uuidReader["name"]?.ToString() ?? "";
                    }
                }

                // The card's abilities are removed before the card row itself.
                var delAbCmd = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM abilities WHERE card_id=$id", conn);
                delAbCmd.Parameters.AddWithValue("$id", _editCardId);
                delAbCmd.ExecuteNonQuery();

                var delCmd = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM cards WHERE id=$id", conn);
                delCmd.Parameters.AddWithValue("$id", _editCardId);
                delCmd.ExecuteNonQuery();

                // Record in deletions table for sync
                if (!string.IsNullOrEmpty(uuid))
                {
                    var delInsert = new Microsoft.Data.Sqlite.SqliteCommand(
                        "INSERT OR REPLACE INTO deletions (uuid, name, deleted_at) VALUES ($u, $n, $t)", conn);
                    delInsert.Parameters.AddWithValue("$u", uuid);
                    delInsert.Parameters.AddWithValue("$n", cardName);
                    // Stored as a UTC round-trip ("o") timestamp string.
                    delInsert.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o"));
                    delInsert.ExecuteNonQuery();
                }

                // The log text uses the form's Name, which may differ from the stored name read
                // above.
                DatabaseService.LogChange("delete", "Card deleted: " + Name);
            }
            catch (Exception ex)
            {
                if (ShowMessage != null)
                    await ShowMessage("Delete failed: " + ex.Message, "Error");
                return;
            }

            // Same completion callbacks as Save, so the caller can refresh and the form closes.
            OnSaved?.Invoke();
            RequestClose?.Invoke();
        }
    }
}
