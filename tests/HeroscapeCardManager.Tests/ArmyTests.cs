/*
 * Tests the Army Builder window and its save, load, wishlist, print and PDF export. OpenArmy
 * builds a main window, adds each named card to the army by navigating to it and running
 * AddToArmyCommand, then clicks Army. Run executes a builder command and answers the plain message
 * windows it opens, returning the last message's text. PDF output is checked by reading each
 * page's text back through pdfium's C functions. Printing runs with stubs/bin ahead of the rest of
 * PATH and LPR_SPOOL set, and the test expects the printed PDF to appear in that spool folder.
 */
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;
using Microsoft.Data.Sqlite;
using PDFtoImage;
using ReactiveUI;
using SkiaSharp;
using Xunit;

namespace HeroscapeCardManager.Tests;

/// <summary>The Army Builder and its Print / Save as PDF, opened from the main window's Army button.</summary>
public class ArmyTests
{
    // ── Helpers ────────────────────────────────────────────────────────────────

    /// <summary>Adds the named cards to the main window's army, clicks Army and returns the builder it opens.</summary>
    private static (ArmyView Win, ArmyViewModel Vm) OpenArmy(params string[] names)
    {
        var mainVm = new MainViewModel { AllowUnowned = true };
        var main = new MainView { DataContext = mainVm };
        main.Show();
        Dispatcher.UIThread.RunJobs();
        foreach (var name in names)
        {
            mainVm.NavigateToCardByName(name);
            // A ReactiveCommand's Execute does nothing until it is subscribed to.
            mainVm.AddToArmyCommand.Execute().Subscribe();
        }
        Ui.Click(main.FindControl<Button>("BtnArmy")!);
        var win = main.OwnedWindows.OfType<ArmyView>().Single();
        Dispatcher.UIThread.RunJobs();
        return (win, (ArmyViewModel)win.DataContext!);
    }

    /// <summary>Runs a command, answers each message/confirm dialog it opens with the given button, returns the last message.</summary>
    private static async Task<string> Run(Window owner, ReactiveCommand<Unit, Unit> command, params string[] answers)
    {
        // ToTask subscribes, which starts the command. A dialog counts only if its type is exactly
        // Window, so subclasses such as PrintPreviewDialog are skipped. Its first TextBlock is
        // taken as the message, and the button is matched by its label; Single throws if two
        // buttons share a label.
        var task = command.Execute().ToTask();
        string message = "";
        foreach (var answer in answers)
        {
            Window? dialog = null;
            await StubHttp.Until(() => (dialog = owner.OwnedWindows.FirstOrDefault(w => w.GetType() == typeof(Window))) != null);
            message = dialog!.GetLogicalDescendants().OfType<TextBlock>().First().Text!;
            Ui.Click(dialog!.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == answer));
        }
        await task.WaitAsync(TimeSpan.FromSeconds(30));
        return message;
    }

    /// <summary>
    /// Writes a solid 50×70 PNG and points the card's image_path at it through a parameterised
    /// UPDATE.
    /// </summary>
    private static void SetImage(string card)
    {
        string path = System.IO.Path.Combine(DatabaseService.GetDataFolder(), card + ".png");
        using (var bmp = new SKBitmap(50, 70))
        {
            bmp.Erase(SKColors.OrangeRed);
            using var file = File.Create(path);
            bmp.Encode(file, SKEncodedImageFormat.Png, 100);
        }
        using var conn = DatabaseService.GetConnection();
        var cmd = new SqliteCommand("UPDATE cards SET image_path=$p WHERE name=$n", conn);
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$n", card);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Raw pdfium exports, used to pull plain text out of each PDF page.
    /// </summary>
    [DllImport("pdfium")] private static extern IntPtr FPDF_LoadDocument(string path, string? password);
    [DllImport("pdfium")] private static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport("pdfium")] private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [DllImport("pdfium")] private static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport("pdfium")] private static extern int FPDFText_CountChars(IntPtr text);
    [DllImport("pdfium")] private static extern int FPDFText_GetText(IntPtr text, int start, int count, byte[] utf16);
    [DllImport("pdfium")] private static extern void FPDFText_ClosePage(IntPtr text);
    [DllImport("pdfium")] private static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium")] private static extern void FPDF_CloseDocument(IntPtr doc);

    /// <summary>The text of each page, read back with the pdfium library PDFtoImage ships.</summary>
    private static List<string> PdfPages(string path)
    {
        using (var s = File.OpenRead(path)) Conversion.GetPageCount(s); // also starts pdfium
        var doc = FPDF_LoadDocument(path, null);
        var pages = new List<string>();
        for (int i = 0; i < FPDF_GetPageCount(doc); i++)
        {
            var page = FPDF_LoadPage(doc, i);
            var text = FPDFText_LoadPage(page);
            int n = FPDFText_CountChars(text);
            // FPDFText_GetText writes UTF-16 followed by a terminating null, so n characters need
            // 2n + 2 bytes. Only 2n bytes are decoded, which drops the null; for example, 10
            // characters use a 22-byte buffer, of which 20 bytes are decoded.
            var buffer = new byte[2 * n + 2];
            FPDFText_GetText(text, 0, n, buffer);
            pages.Add(System.Text.Encoding.Unicode.GetString(buffer, 0, 2 * n));
            // Handles are closed in reverse order: text page, then page, then, after the loop, the
            // document.
            FPDFText_ClosePage(text);
            FPDF_ClosePage(page);
        }
        FPDF_CloseDocument(doc);
        return pages;
    }

    /// <summary>
    /// CallerFilePath gives this source file's path at compile time, so stubs/bin is found two
    /// folders above the test project's source folder. The source tree must therefore be present
    /// when the tests run.
    /// </summary>
    private static string StubsBin([CallerFilePath] string here = "") =>
        System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(here)!, "../../stubs/bin"));

    // ── Army Builder ──────────────────────────────────────────────────────────

    [AvaloniaFact]
    public void Builder_ShowsGroupedRows_EditRemovesOneCopy_LimitAndRenegadeChangeSummary()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Agent Carr", cost: 100, renegade: 90);
        TestData.AddCard("Raelin", cost: 80);
        TestData.AddCard("Marro Warriors", type: "Common Squad", cost: 50, renegade: 40, figures: 4);
        TestData.AddCard("Su-Bak-Na", cost: 60);
        DatabaseService.AddBond("Agent Carr", "Raelin");
        DatabaseService.AddBond("Marro Warriors", "Su-Bak-Na");
        SetImage("Agent Carr");

        // Marro Warriors is added twice and must appear as one row with Quantity 2.
        var (win, vm) = OpenArmy("Agent Carr", "Raelin", "Marro Warriors", "Marro Warriors");

        var marro = vm.Rows.Single(r => r.Name == "Marro Warriors");
        Assert.Equal(3, vm.Rows.Count);
        // The totals double: 2 × 50 gives 100 points and 2 × 4 gives 8 figures. Su-Bak-Na is not
        // in the army, so Marro's bond is not active.
        Assert.Equal((2, 100, 8, false), (marro.Quantity, marro.TotalPoints, marro.TotalFigures, marro.HasActiveBond));
        Assert.True(vm.Rows.Single(r => r.Name == "Agent Carr").HasThumbnail);
        var texts = Ui.Texts(win).Split('\n');
        // Used is 100 + 80 + 100 = 280 against the default limit of 500, leaving 220. "4 cards"
        // counts both Marro copies.
        Assert.Contains("Used: 280 pts  ·  Remaining: 220 pts  ·  4 cards", texts);
        // A bond shows as text even when its partner is absent.
        Assert.Contains("Bonds with: Su-Bak-Na", texts);
        Assert.Contains("8", texts);
        Assert.Equal(2, win.GetVisualDescendants().OfType<Ellipse>().Count(e => e.IsEffectivelyVisible)); // Carr and Raelin
        // The remove buttons stay hidden until edit mode is on.
        Assert.Empty(win.GetVisualDescendants().OfType<Button>().Where(b => (string?)b.Content == "✕" && b.IsEffectivelyVisible));

        vm.ToggleEditCommand.Execute().Subscribe();
        var removes = win.GetVisualDescendants().OfType<Button>().Where(b => (string?)b.Content == "✕" && b.IsEffectivelyVisible).ToList();
        Assert.Equal(("Done", 3), (vm.EditButtonLabel, removes.Count));
        // RemoveCommand takes away one copy, not the whole row.
        vm.Rows.Single(r => r.Name == "Marro Warriors").RemoveCommand.Execute().Subscribe();
        Assert.Equal(1, vm.Rows.Single(r => r.Name == "Marro Warriors").Quantity);

        vm.PointsLimitText = "300";
        // With a limit of 300, used is 100 + 80 + 50 = 230, leaving 70.
        Assert.Equal("Used: 230 pts  ·  Remaining: 70 pts  ·  3 cards", vm.StatsText);
        vm.UseRenegadePoints = true;
        // With Renegade points, Carr counts 90, Raelin counts 80 (it has no Renegade value, so its
        // cost is used) and Marro counts 40, making 210 and leaving 90.
        Assert.Equal("Used: 210 pts  ·  Remaining: 90 pts  ·  3 cards", vm.StatsText);
    }

    [AvaloniaFact]
    public async Task SaveClearLoad_RoundTripsRowsAndLimit_LoadAsksBeforeReplacing()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Tarn Viking Warriors", type: "Common Squad", figures: 4);
        TestData.AddCard("Finn");
        var (win, vm) = OpenArmy("Tarn Viking Warriors", "Tarn Viking Warriors", "Finn");
        string file = System.IO.Path.Combine(DatabaseService.GetDataFolder(), "mine.hsarmy");
        // Both file pickers return the same path, so Load reads back what Save wrote.
        vm.OpenSaveFileAsync = () => Task.FromResult<string?>(file);
        vm.OpenLoadFileAsync = () => Task.FromResult<string?>(file);
        vm.PointsLimitText = "400";
        var before = vm.Rows.Select(r => (r.Name, r.Quantity, r.TotalFigures)).ToList();

        Assert.Equal("Army saved successfully.", await Run(win, vm.SaveCommand, "OK"));
        Assert.Contains("\"pointsLimit\": 400", File.ReadAllText(file));

        await Run(win, vm.ClearCommand, "Yes");
        Assert.True(vm.IsArmyEmpty);
        // The limit is changed before loading to show that Load restores the saved 400.
        vm.PointsLimitText = "500";

        Assert.Equal("Army loaded successfully.", await Run(win, vm.LoadCommand, "OK"));
        Assert.Equal(before, vm.Rows.Select(r => (r.Name, r.Quantity, r.TotalFigures)).ToList());
        Assert.Equal("400", vm.PointsLimitText);

        vm.Rows[0].RemoveCommand.Execute().Subscribe();
        // Answering No to the replace question keeps the current army: 3 copies minus the one
        // removed leaves 2.
        await Run(win, vm.LoadCommand, "No");
        Assert.Equal(2, vm.Rows.Sum(r => r.Quantity));

        File.WriteAllText(file, "not json");
        Assert.StartsWith("Failed to load army:", await Run(win, vm.LoadCommand, "OK"));

        // A path inside an existing file cannot be created, so Save reports a failure.
        vm.OpenSaveFileAsync = () => Task.FromResult<string?>(System.IO.Path.Combine(file, "in-a-file.hsarmy"));
        Assert.StartsWith("Failed to save army:", await Run(win, vm.SaveCommand, "OK"));
    }

    [AvaloniaFact]
    public async Task Wishlist_LoadsWishlistedCardsWithQuantities_SkipsMissing()
    {
        TestData.FreshDataFolder();
        // Every wishlist entry is cleared first, so the first load finds the wishlist empty.
        foreach (var name in WishlistStore.All().Keys.ToList()) WishlistStore.Set(name, false, 0);
        TestData.AddCard("Deathwalker 9000", type: "Unique Squad");
        TestData.AddCard("Krav Maga Agents", type: "Common Squad", figures: 3);
        var (win, vm) = OpenArmy("Deathwalker 9000");

        Assert.StartsWith("Your wishlist is empty.", await Run(win, vm.LoadWishlistCommand, "OK"));

        WishlistStore.Set("Krav Maga Agents", true, 3);
        // A wishlisted card with quantity 0 is expected to load as one copy.
        WishlistStore.Set("Deathwalker 9000", true, 0);
        WishlistStore.Set("Not In This Database", true, 1);
        // Yes confirms the load and OK closes the result message, which also counts the card not
        // found in the database.
        string message = await Run(win, vm.LoadWishlistCommand, "Yes", "OK");

        Assert.Contains("1 wishlisted card(s) weren't found", message);
        Assert.Equal([("Deathwalker 9000", 1), ("Krav Maga Agents", 3)],
            vm.Rows.Select(r => (r.Name, r.Quantity)).OrderBy(r => r.Name).ToList());
    }

    // ── Print / Save as PDF ───────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Print_PreviewPagesZoomAndStatus_PrintSendsPdfToLpr_CancelDeletesTemp()
    {
        TestData.FreshDataFolder();
        // Twelve cards fill two preview pages.
        var names = Enumerable.Range(1, 12).Select(i => $"Soldier {i:00}").ToArray();
        foreach (var name in names) TestData.AddCard(name, cost: 10);
        string spool = System.IO.Path.Combine(DatabaseService.GetDataFolder(), "spool");
        Environment.SetEnvironmentVariable("LPR_SPOOL", spool);
        // The ':' separator assumes a Unix-style PATH.
        Environment.SetEnvironmentVariable("PATH", StubsBin() + ":" + Environment.GetEnvironmentVariable("PATH"));
        var (win, vm) = OpenArmy(names);

        var printing = vm.PrintCommand.Execute().ToTask();
        await StubHttp.Until(() => win.OwnedWindows.OfType<PrintPreviewDialog>().Any());
        var preview = win.OwnedWindows.OfType<PrintPreviewDialog>().Single();
        var pvm = (PrintPreviewViewModel)preview.DataContext!;
        // The preview renders its pages asynchronously, so the test polls for both.
        await StubHttp.Until(() => pvm.Pages.Count == 2);
        Assert.Equal("Page 1 of 2", pvm.StatusText);
        Ui.Click(preview.FindControl<Button>("BtnZoomIn")!);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("125%", preview.FindControl<TextBlock>("ZoomLabel")!.Text);
        // At 125% each page image is 775 wide, which puts its width at 100% zoom at 775 / 1.25 =
        // 620.
        Assert.Equal([775.0, 775.0], preview.GetVisualDescendants().OfType<Image>().Select(i => i.Width));

        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", spool);                       // no lpr: the preview stays open and says why
        Ui.Click(preview.FindControl<Button>("BtnPrint")!);
        Assert.StartsWith("Print failed:", pvm.StatusText);
        Assert.True(preview.IsVisible);
        Environment.SetEnvironmentVariable("PATH", path);

        Ui.Click(preview.FindControl<Button>("BtnPrint")!);
        await printing.WaitAsync(TimeSpan.FromSeconds(30));
        // The spool file is polled for because it can appear after the command has finished.
        await StubHttp.Until(() => Directory.Exists(spool) && Directory.GetFiles(spool, "*.pdf").Length > 0);
        var pages = PdfPages(Directory.GetFiles(spool, "*.pdf").Single());
        Assert.Equal(2, pages.Count);
        Assert.All(names, n => Assert.Contains(pages, p => p.Contains(n)));

        printing = vm.PrintCommand.Execute().ToTask();
        // The test waits for IsLoaded so that the Cancel button exists before it is clicked.
        await StubHttp.Until(() => win.OwnedWindows.OfType<PrintPreviewDialog>().Any(p => p.IsLoaded));
        preview = win.OwnedWindows.OfType<PrintPreviewDialog>().Single();
        Ui.Click(preview.FindControl<Button>("BtnCancel")!);
        await printing.WaitAsync(TimeSpan.FromSeconds(30));
        // Cancelling must delete the temporary print PDF.
        Assert.False(File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "heroscape_army_print.pdf")));
    }

    [AvaloniaFact]
    public async Task SaveAsPdf_WritesOnePageWithHeaderRowsBondsAndTotal()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Syvarris", cost: 100);
        TestData.AddCard("Ne-Gok-Sa", cost: 80);
        DatabaseService.AddBond("Syvarris", "Ne-Gok-Sa");
        SetImage("Syvarris");
        var (win, vm) = OpenArmy("Syvarris", "Ne-Gok-Sa");
        string file = System.IO.Path.Combine(DatabaseService.GetDataFolder(), "army.pdf");
        vm.OpenSavePdfAsync = () => Task.FromResult<string?>(file);

        Assert.Equal("PDF saved successfully.", await Run(win, vm.SavePdfCommand, "OK"));

        string page = Assert.Single(PdfPages(file));
        Assert.Contains("My Heroscape Army", page);
        // 100 + 80 = 180 points, against the default limit of 500.
        Assert.Contains("2 cards · 180 / 500 pts", page);
        Assert.Contains("Syvarris", page);
        Assert.Contains("Bonds: Ne-Gok-Sa", page);
        Assert.Contains("Total: 180 pts used of 500 pts limit", page);
    }

    [AvaloniaFact]
    public async Task EmptyArmy_SavePrintAndSavePdfSayItIsEmpty()
    {
        TestData.FreshDataFolder();
        var (win, vm) = OpenArmy();

        Assert.True(vm.IsArmyEmpty);
        Assert.Contains("No cards added yet.", Ui.Texts(win));
        Assert.Equal("Your army is empty — nothing to save.", await Run(win, vm.SaveCommand, "OK"));
        Assert.Equal("Your army is empty — nothing to print.", await Run(win, vm.PrintCommand, "OK"));
        Assert.Equal("Your army is empty — nothing to export.", await Run(win, vm.SavePdfCommand, "OK"));
        // No window is left open, so for an empty army each command showed only its message.
        Assert.Empty(win.OwnedWindows);
    }
}
