/*
 * Turns a shared, caller-owned collection of army cards into grouped display rows, each with a
 * quantity, a bond flag and a cached thumbnail. Every change to that collection raises
 * CollectionChanged, whether it comes from a row's remove button, a load, a wishlist import or a
 * clear. That event rebuilds Rows and re-raises the point totals. Save and load pass the army
 * through JSON DTOs, and print and PDF export both render one QuestPDF table on a background task.
 * Dialogs and file pickers are injected delegates whose defaults do nothing, and Dispose unhooks
 * the collection handler and frees the cached bitmaps.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Reactive;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using PDFtoImage;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using ReactiveUI;

namespace HeroscapeCardManager.ViewModels;

public class ArmyViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// The collection comes from the caller and is only subscribed to here, so edits made by any
    /// other holder also trigger a row rebuild.
    /// </summary>
    private readonly ObservableCollection<ArmyCardItem> _armyCards;
    /// <summary>
    /// _pointsLimit is the number used in point math, and _pointsLimitText is the raw text bound to
    /// the input. They can differ, because text that is not a positive integer is kept for display
    /// while the last valid limit stays in force.
    /// </summary>
    private int    _pointsLimit;
    private string _pointsLimitText = "500";
    private bool   _useRenegadePoints;
    private bool   _isEditMode;
    /// <summary>
    /// Keyed by image file path, not by card name, so two names that share a file share one bitmap.
    /// Entries stay until Dispose.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _thumbnailCache = new();

    // ── Display collections ────────────────────────────────────────────────────

    public ObservableCollection<ArmyRowItem> Rows { get; } = new();

    // ── Quick-reference bindings ───────────────────────────────────────────────

    public string PointsLimitText
    {
        get => _pointsLimitText;
        set
        {
            this.RaiseAndSetIfChanged(ref _pointsLimitText, value);
            // Example: "  750 " trims and parses to 750, which updates the limit and raises the
            // dependent values. "0", "-5" or "abc" change only the text. PointsUsed is not raised
            // because the limit does not affect it.
            if (int.TryParse(value?.Trim(), out int v) && v > 0)
            {
                _pointsLimit = v;
                this.RaisePropertyChanged(nameof(PointsRemaining));
                this.RaisePropertyChanged(nameof(StatsText));
            }
        }
    }

    /// <summary>
    /// Totals each card's DisplayCost. UseRenegadePoints pushes its flag onto every card before it
    /// refreshes, so this total is recomputed after that switch.
    /// </summary>
    public int PointsUsed      => _armyCards.Sum(c => c.DisplayCost);
    /// <summary>
    /// Goes negative when the army is over the limit: a limit of 500 with 540 used gives -40.
    /// </summary>
    public int PointsRemaining => _pointsLimit - PointsUsed;
    /// <summary>
    /// Counts rows, meaning distinct names, not cards. Rows are rebuilt from the collection on
    /// every change, so both counts reach zero together.
    /// </summary>
    public bool IsArmyEmpty    => Rows.Count == 0;
    public bool IsArmyNotEmpty => Rows.Count > 0;

    /// <summary>
    /// Example: three cards totalling 320 against 500 give "Used: 320 pts · Remaining: 180 pts · 3
    /// cards". A single card drops the "s".
    /// </summary>
    public string StatsText =>
        $"Used: {PointsUsed} pts  ·  Remaining: {PointsRemaining} pts  ·  {_armyCards.Count} card{(_armyCards.Count == 1 ? "" : "s")}";

    public bool UseRenegadePoints
    {
        get => _useRenegadePoints;
        set
        {
            this.RaiseAndSetIfChanged(ref _useRenegadePoints, value);
            // Loads, edits and saves the whole settings object right away, so the constructor
            // reads the new value next time.
            var s = AppSettings.Load(); s.UseRenegadePoints = value; AppSettings.Save(s);
            // The flags are set before RebuildRows so that rows and totals reflect the new cost
            // mode. RebuildRows already calls RefreshStats, so the next line raises the same
            // properties a second time.
            foreach (var card in _armyCards) card.UseRenegade = value;
            RebuildRows();
            RefreshStats();
        }
    }

    public bool IsEditMode
    {
        get => _isEditMode;
        // Private, so only ToggleEdit changes it. The label is raised here because it is computed
        // from this flag.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isEditMode, value);
            this.RaisePropertyChanged(nameof(EditButtonLabel));
        }
    }

    public string EditButtonLabel => IsEditMode ? "Done" : "Edit";

    // ── Dialog hooks ───────────────────────────────────────────────────────────

    public Func<string, string, Task<bool>> ConfirmAsync    { get; set; } = (_, _) => Task.FromResult(false);
    /// <summary>
    /// ShowMessage does nothing by default, and the picker delegates below return null, which makes
    /// save, load and PDF export stop early. ConfirmAsync answers false by default, so any replace
    /// or clear prompt cancels until the view supplies real dialogs.
    /// </summary>
    public Func<string, string, Task>       ShowMessage     { get; set; } = (_, _) => Task.CompletedTask;
    public Action                           RequestClose    { get; set; } = () => { };
    public Func<Task<string?>>              OpenSaveFileAsync  { get; set; } = () => Task.FromResult<string?>(null);
    public Func<Task<string?>>              OpenLoadFileAsync  { get; set; } = () => Task.FromResult<string?>(null);
    public Func<Task<string?>>              OpenSavePdfAsync   { get; set; } = () => Task.FromResult<string?>(null);
    /// <summary>
    /// Receives the path of the freshly generated temporary PDF.
    /// </summary>
    public Func<string, Task>               ShowPrintPreviewAsync { get; set; } = _ => Task.CompletedTask;

    // ── Commands ───────────────────────────────────────────────────────────────

    public ReactiveCommand<Unit, Unit> ToggleEditCommand  { get; }
    /// <summary>
    /// The lambda reads RequestClose when the command runs, so assigning the hook after
    /// construction still takes effect.
    /// </summary>
    public ReactiveCommand<Unit, Unit> BackCommand        { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand        { get; }
    public ReactiveCommand<Unit, Unit> LoadCommand        { get; }
    public ReactiveCommand<Unit, Unit> LoadWishlistCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCommand       { get; }
    public ReactiveCommand<Unit, Unit> PrintCommand       { get; }
    public ReactiveCommand<Unit, Unit> SavePdfCommand     { get; }

    // ── Constructor ────────────────────────────────────────────────────────────

    public ArmyViewModel(ObservableCollection<ArmyCardItem> armyCards, int initialPointsLimit = 500)
    {
        // Keeps the caller's reference, so cards added or cleared here change the caller's
        // collection as well.
        _armyCards   = armyCards;
        _pointsLimit = initialPointsLimit;
        _pointsLimitText = initialPointsLimit.ToString();

        // The saved renegade setting replaces whatever flag the incoming cards already carried.
        _useRenegadePoints = AppSettings.Load().UseRenegadePoints;
        foreach (var x in _armyCards) x.UseRenegade = _useRenegadePoints;

        // Subscribed before the first rebuild. Because the collection can outlive this object,
        // Dispose must run to remove the handler.
        armyCards.CollectionChanged += OnArmyChanged;
        RebuildRows();

        // CreateFromTask wraps the async handlers, and ReactiveUI reports a command as not
        // executable while its task is still running.
        ToggleEditCommand   = ReactiveCommand.Create(ToggleEdit);
        BackCommand         = ReactiveCommand.Create(() => RequestClose());
        SaveCommand         = ReactiveCommand.CreateFromTask(SaveArmyAsync);
        LoadCommand         = ReactiveCommand.CreateFromTask(LoadArmyAsync);
        LoadWishlistCommand = ReactiveCommand.CreateFromTask(LoadWishlistAsArmyAsync);
        ClearCommand        = ReactiveCommand.CreateFromTask(ClearArmyAsync);
        PrintCommand        = ReactiveCommand.CreateFromTask(PrintArmyAsync);
        SavePdfCommand      = ReactiveCommand.CreateFromTask(SavePdfAsync);
    }

    public void Dispose()
    {
        // Unhooked first so that no later collection change rebuilds rows against a cleared cache.
        // Rows still hold these bitmaps as thumbnails, so they should not be shown after Dispose.
        _armyCards.CollectionChanged -= OnArmyChanged;
        foreach (var b in _thumbnailCache.Values) b.Dispose();
        _thumbnailCache.Clear();
    }

    // ── Row building ───────────────────────────────────────────────────────────

    private void OnArmyChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove or clear leads to a full rebuild rather than an incremental update of
        // Rows.
        RebuildRows();
        RefreshStats();
    }

    private void RebuildRows()
    {
        // Case-insensitive set of the army's names. It drives both the image lookup and the check
        // for which bonds are active.
        var armyNames = _armyCards.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var imagePaths = DatabaseService.GetImagePathsForNames(armyNames);

        // Every row object is replaced, so row state comes only from the constructor arguments,
        // such as the current edit mode.
        Rows.Clear();
        // Grouping ignores case and keeps first-appearance order, so "Orc" and "orc" form one row
        // that shows the first card's spelling.
        foreach (var group in _armyCards
                     .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            // The first card in the group stands for the whole row, supplying the cost, bonds and
            // other details shown.
            var rep       = group.First();
            int qty       = group.Count();
            string name   = rep.Name;
            // A row is flagged when any of its bonded names is also in the army. If A lists B, A
            // is flagged only while B is present.
            bool hasBonds = rep.Bonded.Any(b => armyNames.Contains(b));

            var row = new ArmyRowItem(
                rep, qty, hasBonds, _isEditMode,
                onRemove: () =>
                {
                    // The callback captures the name, not a card, and removes the first matching
                    // card when clicked, which lowers the quantity by one. The resulting
                    // CollectionChanged rebuilds every row.
                    var first = _armyCards.FirstOrDefault(c =>
                        string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (first is not null) _armyCards.Remove(first);
                });

            // A name with no path, or an empty one, leaves the row without a thumbnail.
            if (imagePaths.TryGetValue(rep.Name, out string? path) && !string.IsNullOrEmpty(path))
            {
                if (_thumbnailCache.TryGetValue(path, out Bitmap? cached))
                    row.Thumbnail = cached;
                else if (File.Exists(path))
                {
                    // Load failures are swallowed and not cached, so an unreadable file is tried
                    // again on the next rebuild.
                    try
                    {
                        // The stream closes when this scope ends, after the Bitmap has been built
                        // from it. The bitmap itself is kept in the cache.
                        using var fs = File.OpenRead(path);
                        var bmp      = new Bitmap(fs);
                        _thumbnailCache[path] = bmp;
                        row.Thumbnail = bmp;
                    }
                    catch { }
                }
            }

            Rows.Add(row);
        }

        // Callers such as OnArmyChanged raise the stats again after this, which only repeats the
        // notifications.
        RefreshStats();
    }

    private void RefreshStats()
    {
        this.RaisePropertyChanged(nameof(PointsUsed));
        this.RaisePropertyChanged(nameof(PointsRemaining));
        this.RaisePropertyChanged(nameof(StatsText));
        this.RaisePropertyChanged(nameof(IsArmyEmpty));
        this.RaisePropertyChanged(nameof(IsArmyNotEmpty));
    }

    // ── Edit mode ──────────────────────────────────────────────────────────────

    private void ToggleEdit()
    {
        // Rows that already exist are switched in place. Rows created later get the current mode
        // through RebuildRows.
        IsEditMode = !IsEditMode;
        foreach (var row in Rows)
            row.ShowRemoveButton = IsEditMode;
    }

    // ── Save / Load ────────────────────────────────────────────────────────────

    private async Task SaveArmyAsync()
    {
        // An empty army gets a message and no file dialog.
        if (_armyCards.Count == 0)
        {
            await ShowMessage("Your army is empty — nothing to save.", "Save Army");
            return;
        }
        string? path = await OpenSaveFileAsync();
        // A null path means the picker was cancelled.
        if (path is null) return;

        // Each card is written as its own entry, so duplicates appear as repeated entries rather
        // than as a quantity. Bonded is copied into a new list.
        var dto = new ArmySaveDto
        {
            PointsLimit = _pointsLimit,
            Cards       = _armyCards.Select(c => new ArmyCardDto
            {
                Name          = c.Name,
                Cost          = c.Cost,
                RenegadePoints = c.RenegadePoints,
                UnitType      = c.UnitType,
                FiguresPerCard = c.FiguresPerCard,
                Bonded        = new List<string>(c.Bonded)
            }).ToList()
        };
        // Serialization sits outside the try, so only failures while writing the file are reported
        // to the user.
        string json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
        try
        {
            await File.WriteAllTextAsync(path, json);
            await ShowMessage("Army saved successfully.", "Save Army");
        }
        catch (Exception ex)
        {
            await ShowMessage($"Failed to save army: {ex.Message}", "Save Error");
        }
    }

    private async Task LoadArmyAsync()
    {
        string? path = await OpenLoadFileAsync();
        if (path is null) return;

        ArmySaveDto? dto;
        // Assigned only after the user has confirmed replacing the army.
        Dictionary<string, int>? dbFigureCounts;
        try
        {
            string json = await File.ReadAllTextAsync(path);
            // JSON that is the literal null deserializes to null and reaches the throw. Malformed
            // JSON throws on its own, and both end in the catch below.
            dto = JsonSerializer.Deserialize<ArmySaveDto>(json)
                  ?? throw new Exception("File was empty or invalid.");
        }
        catch (Exception ex)
        {
            await ShowMessage($"Failed to load army: {ex.Message}", "Load Error");
            return;
        }

        // The file is read and parsed before this prompt, so a bad file never asks to replace the
        // army. An empty army is replaced without asking.
        if (_armyCards.Count > 0)
        {
            if (!await ConfirmAsync("Replace your current army with the loaded one?", "Load Army"))
                return;
        }

        // Clear raises CollectionChanged, and so does each Add below, so rows rebuild once per
        // loaded card.
        _armyCards.Clear();
        // Entries with a figure count of zero or less need a database value. The full card list is
        // fetched only when at least one entry needs it.
        var needsDbLookup = dto.Cards.Where(c => c.FiguresPerCard <= 0).Select(c => c.Name).ToList();
        dbFigureCounts = new(StringComparer.OrdinalIgnoreCase);
        // When the database holds duplicate names, the first one wins.
        if (needsDbLookup.Count > 0)
            foreach (var card in DatabaseService.GetAllCards())
                if (!dbFigureCounts.ContainsKey(card.Name))
                    dbFigureCounts[card.Name] = card.FiguresPerCard;

        foreach (var saved in dto.Cards)
        {
            // Examples: a saved 3 is kept; a saved 0 whose database card has 4 becomes 4; a saved
            // 0 with no database match falls back to 1.
            int figures = saved.FiguresPerCard > 0
                ? saved.FiguresPerCard
                : dbFigureCounts.TryGetValue(saved.Name, out int f) ? f : 1;

            _armyCards.Add(new ArmyCardItem
            {
                Name           = saved.Name,
                Cost           = saved.Cost,
                RenegadePoints = saved.RenegadePoints,
                UseRenegade    = _useRenegadePoints,
                UnitType       = saved.UnitType,
                FiguresPerCard = figures,
                Bonded         = new List<string>(saved.Bonded)
            });
        }

        // The file's limit is used as-is, without the positive check that PointsLimitText applies.
        // A file with no limit gets 500 from the DTO default.
        _pointsLimit = dto.PointsLimit;
        _pointsLimitText = dto.PointsLimit.ToString();
        // The backing field was written directly, so the change notification is raised by hand.
        this.RaisePropertyChanged(nameof(PointsLimitText));
        RefreshStats();
        await ShowMessage("Army loaded successfully.", "Load Army");
    }

    private async Task LoadWishlistAsArmyAsync()
    {
        var all = WishlistStore.All();
        // An entry counts when it is marked wanted or has a positive quantity.
        var wanted = all.Where(kv => kv.Value.Wanted || kv.Value.Qty > 0).ToList();
        if (wanted.Count == 0)
        {
            await ShowMessage("Your wishlist is empty. Mark some cards as wishlisted in your collection first.", "Wishlist");
            return;
        }

        if (_armyCards.Count > 0)
        {
            if (!await ConfirmAsync("Replace your current army with your wishlist?", "Load Wishlist"))
                return;
        }

        // Case-insensitive lookup of current database cards. When names are duplicated, the first
        // card is kept.
        var cardsByName = new Dictionary<string, CardData>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in DatabaseService.GetAllCards())
            if (!cardsByName.ContainsKey(card.Name))
                cardsByName[card.Name] = card;

        _armyCards.Clear();
        int skipped = 0;
        foreach (var wishlisted in wanted)
        {
            // Wishlist names that are missing from the database are counted for the closing
            // message.
            if (!cardsByName.TryGetValue(wishlisted.Key, out var card))
            {
                skipped++;
                continue;
            }
            // Example: wanted with Qty 0 adds one copy, and Qty 3 adds three copies. Cost, bonds
            // and figures come from the database card, not from the wishlist.
            int qty = Math.Max(1, wishlisted.Value.Qty);
            for (int i = 0; i < qty; i++)
                _armyCards.Add(new ArmyCardItem
                {
                    Name = card.Name,
                    Cost = card.Cost,
                    RenegadePoints = card.RenegadePoints,
                    UseRenegade = _useRenegadePoints,
                    UnitType = card.UnitType,
                    FiguresPerCard = card.FiguresPerCard,
                    Bonded = new List<string>(card.Bonded)
                });
        }

        RefreshStats();
        string msg = "Wishlist loaded. Use Print or Save as PDF to print, save, or share it.";
        // The skipped count is appended only when at least one name was missing.
        if (skipped > 0)
            msg += $"\n\n{skipped} wishlisted card(s) weren't found in the current database and were skipped.";
        await ShowMessage(msg, "Load Wishlist");
    }

    private async Task ClearArmyAsync()
    {
        // Nothing to clear, so no prompt is shown.
        if (_armyCards.Count == 0) return;
        if (!await ConfirmAsync("Clear everything currently in the builder (army or loaded wishlist)?", "Clear Builder"))
            return;
        // Clear raises CollectionChanged, which rebuilds the rows. The points limit stays
        // unchanged.
        _armyCards.Clear();
        RefreshStats();
    }

    // ── PDF ────────────────────────────────────────────────────────────────────

    private Task GeneratePdfAsync(string outputPath)
    {
        // Uses the same case-insensitive grouping as RebuildRows. Total is the first card's cost
        // times the count, so three copies at 40 give 120.
        var groups = _armyCards
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, Rep: g.First(), Qty: g.Count(), Total: g.First().DisplayCost * g.Count()))
            .ToList();

        // These values are captured on the calling thread before Task.Run, so the background work
        // never reads the live collection.
        int used      = PointsUsed;
        int limit     = _pointsLimit;
        int cardCount = _armyCards.Count;
        // Local time, shown in the header.
        var date      = DateTime.Now;

        var imagePaths = DatabaseService.GetImagePathsForNames(groups.Select(g => g.Name));
        var armyNameSet = groups.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Image reading and PDF rendering run on a thread-pool thread. Any exception surfaces
        // through the returned task to the awaiting caller.
        return Task.Run(() =>
        {
            var imageBytes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in groups)
            {
                if (imagePaths.TryGetValue(g.Name, out string? path)
                    && !string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // An unreadable image is skipped, and that row gets an empty picture cell.
                    try { imageBytes[g.Name] = File.ReadAllBytes(path); }
                    catch { }
                }
            }

            // A single page definition. QuestPDF continues the table onto further pages as needed
            // and repeats the header and footer on each.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(11));

                    page.Header().Column(hdr =>
                    {
                        hdr.Item().Text("My Heroscape Army").FontSize(22).Bold();
                        hdr.Item().PaddingTop(2)
                          .Text($"{date:MMMM d, yyyy}  ·  {cardCount} card{(cardCount == 1 ? "" : "s")}  ·  {used} / {limit} pts")
                          .FontSize(11).FontColor(Colors.Grey.Darken2);
                        hdr.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingTop(8).Table(table =>
                    {
                        // The columns are a fixed 70 for the picture, the remaining width for the
                        // name, 80 for points and 50 for quantity. Cells fill left to right, so
                        // every row must add exactly four cells in this order.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(70);
                            cols.RelativeColumn();
                            cols.ConstantColumn(80);
                            cols.ConstantColumn(50);
                        });

                        // Blank header cell above the picture column.
                        table.Cell().Background(Colors.Grey.Lighten4).Padding(4).Text("");
                        table.Cell().Background(Colors.Grey.Lighten4).Padding(4)
                             .Text("Name").Bold().FontSize(9).FontColor(Colors.Grey.Darken2);
                        table.Cell().Background(Colors.Grey.Lighten4).Padding(4)
                             .AlignRight().Text("Points").Bold().FontSize(9).FontColor(Colors.Grey.Darken2);
                        table.Cell().Background(Colors.Grey.Lighten4).Padding(4)
                             .AlignCenter().Text("QTY").Bold().FontSize(9).FontColor(Colors.Grey.Darken2);

                        foreach (var g in groups)
                        {
                            // Only bonds whose partner is also in the army are listed.
                            var activeBonds = g.Rep.Bonded
                                .Where(b => armyNameSet.Contains(b))
                                .ToList();

                            // Both branches fix the cell height at 68 so that rows with and
                            // without a picture stay the same height.
                            if (imageBytes.TryGetValue(g.Name, out var imgData))
                                table.Cell()
                                    .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                    .Height(68)
                                    .Padding(2)
                                    .Image(imgData).FitArea();
                            else
                                table.Cell()
                                    .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                    .Height(68)
                                    .Text("");

                            table.Cell()
                                .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                .Padding(4).AlignMiddle()
                                .Column(nameCol =>
                                {
                                    nameCol.Item().Text(g.Name).SemiBold().FontSize(12);
                                    if (activeBonds.Count > 0)
                                        nameCol.Item().Text("Bonds: " + string.Join(", ", activeBonds))
                                            .FontSize(8).FontColor(Colors.Blue.Medium);
                                });

                            // Shows the group total, not the cost of a single card.
                            table.Cell()
                                .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                .Padding(4).AlignMiddle().AlignRight()
                                .Text($"{g.Total} pts").FontSize(11).FontColor(Colors.Grey.Darken2);

                            table.Cell()
                                .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                .Padding(4).AlignMiddle().AlignCenter()
                                .Text(g.Qty.ToString()).FontSize(14).Bold();
                        }
                    });

                    page.Footer().Column(ftr =>
                    {
                        ftr.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                        // Repeats the same used and limit values as the header.
                        ftr.Item().PaddingTop(6)
                           .Text($"Total: {used} pts used of {limit} pts limit")
                           .FontSize(10).SemiBold().FontColor(Colors.Grey.Darken2);
                    });
                });
            }).GeneratePdf(outputPath);
        });
    }

    private async Task PrintArmyAsync()
    {
        if (_armyCards.Count == 0)
        {
            await ShowMessage("Your army is empty — nothing to print.", "Print Army");
            return;
        }
        // A fixed file name, so each print overwrites the previous temporary PDF.
        string tempPath = Path.Combine(Path.GetTempPath(), "heroscape_army_print.pdf");
        try
        {
            await GeneratePdfAsync(tempPath);
            await ShowPrintPreviewAsync(tempPath);
        }
        catch (Exception ex)
        {
            // Failures from generating the PDF and from the preview both land here.
            await ShowMessage($"Print failed: {ex.Message}", "Print Error");
        }
    }

    private async Task SavePdfAsync()
    {
        if (_armyCards.Count == 0)
        {
            await ShowMessage("Your army is empty — nothing to export.", "Save as PDF");
            return;
        }
        string? path = await OpenSavePdfAsync();
        if (path is null) return;
        try
        {
            // Generation errors, including a failed write to the chosen path, end in the catch
            // below.
            await GeneratePdfAsync(path);
            await ShowMessage("PDF saved successfully.", "Save as PDF");
        }
        catch (Exception ex)
        {
            await ShowMessage($"PDF export failed: {ex.Message}", "Save as PDF");
        }
    }

    // ── DTOs ───────────────────────────────────────────────────────────────────

    private class ArmySaveDto
    {
        /// <summary>
        /// Defaults to 500 when the property is missing from the file.
        /// </summary>
        [JsonPropertyName("pointsLimit")] public int PointsLimit            { get; set; } = 500;
        [JsonPropertyName("cards")]       public List<ArmyCardDto> Cards    { get; set; } = new();
    }

    private class ArmyCardDto
    {
        [JsonPropertyName("name")]          public string Name              { get; set; } = "";
        [JsonPropertyName("cost")]          public int    Cost              { get; set; }
        /// <summary>
        /// Nullable, so a card can be saved without renegade points.
        /// </summary>
        [JsonPropertyName("renegadePoints")]public int?   RenegadePoints    { get; set; }
        [JsonPropertyName("unitType")]      public string UnitType          { get; set; } = "";
        /// <summary>
        /// Defaults to 1 when the property is missing. A value of zero or less in the file triggers
        /// the database lookup on load.
        /// </summary>
        [JsonPropertyName("figuresPerCard")]public int    FiguresPerCard    { get; set; } = 1;
        [JsonPropertyName("bonded")]        public List<string> Bonded      { get; set; } = new();
    }
}
