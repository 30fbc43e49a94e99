/*
 * Drives the My Collection window, opened from the main window's button in a headless session. It
 * covers counts, grouping, filters, edits, deletion, Save and Save As, package export, package and
 * plain-database import, and the wishlist store. Open swaps every dialog delegate on the view
 * model for a canned reply, so commands run without a real prompt. Results are read through the
 * view models and also straight from SQLite files. SessionDbPath holds unsaved edits, RealDbPath
 * what Save committed, and ActiveDbPath whichever file is being shown. Each test starts from
 * TestData.FreshDataFolder; import tests build their package first, then reseed a different
 * collection before opening the window.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;
using Microsoft.Data.Sqlite;
using Xunit;

namespace HeroscapeCardManager.Tests;

/// <summary>My Collection (edits, save, export and import): the window as the main window's My Collection button opens it.</summary>
public class CollectionTests
{
    /// <summary>
    /// Bundles both windows and their view models so a test can check the main side and the
    /// collection side.
    /// </summary>
    private sealed record Opened(MainView Main, MainViewModel MainVm, CollectionView Win, CollectionViewModel Vm);

    /// <summary>Starts the main window, clicks My Collection and answers the collection's dialogs with the given replies.</summary>
    private static Opened Open(bool confirm = true, string? saveTo = null, string? openFile = null, string choice = "cancel")
    {
        var mainVm = new MainViewModel();
        var main = new MainView { DataContext = mainVm };
        main.Show();
        Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(main, "BtnCollection"));
        Dispatcher.UIThread.RunJobs();
        // The collection window is created by the main view and kept in its private _collectionWin
        // field, so reflection is the only way to reach it here.
        var win = (CollectionView)typeof(MainView).GetField("_collectionWin", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!;
        var vm = (CollectionViewModel)win.DataContext!;
        // Replies: confirm answers yes or no, saveTo and openFile are the paths the file pickers
        // return, and choice is the import-mode string.
        vm.ConfirmAsync = (_, _) => Task.FromResult(confirm);
        vm.ShowMessage = (_, _) => Task.CompletedTask;
        vm.SaveFileAsync = (_, _, _) => Task.FromResult(saveTo);
        vm.OpenFileAsync = (_, _) => Task.FromResult(openFile);
        vm.ImportChoiceAsync = (_, _) => Task.FromResult<string?>(choice);
        return new Opened(main, mainVm, win, vm);
    }

    private static object? Scalar(string dbPath, string sql)
    {
        // Pooling=False makes disposing the connection close the file instead of keeping it in the
        // pool, so later copies or deletes of that file are not blocked.
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False;");
        conn.Open();
        return new SqliteCommand(sql, conn).ExecuteScalar();
    }

    /// <summary>
    /// Runs SQL against DatabaseService's own connection, to set columns TestData.AddCard has no
    /// parameter for.
    /// </summary>
    private static void Exec(string sql)
    {
        using var conn = DatabaseService.GetConnection();
        new SqliteCommand(sql, conn).ExecuteNonQuery();
    }

    private static CollectionCardItem Row(CollectionViewModel vm, string name) => vm.DisplayCards.First(c => c.Name == name);

    /// <summary>
    /// Gives each test file a unique name under a shared hcm-tests temp folder.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), "hcm-tests", Guid.NewGuid().ToString("N") + ext);

    [AvaloniaFact]
    public async Task List_CountsGroupingEditsAndDeleteReachTheSessionDatabase()
    {
        string folder = TestData.FreshDataFolder();
        TestData.AddCard("Agent Carr", allegiance: "Vydar", set: "Rise of the Valkyrie");
        TestData.AddCard("Raelin", owned: false, quantity: 0, set: "Rise of the Valkyrie");
        // Taelord is the custom card and gets a real image file, so deletion can be checked to
        // remove it.
        TestData.AddCard("Taelord", allegiance: "Ullar", owned: false, quantity: 0, set: "Utgar's Rage", custom: true);
        string image = Path.Combine(DatabaseService.GetImageFolder(), "Taelord.png");
        File.WriteAllBytes(image, [1, 2, 3]);
        Exec($"UPDATE cards SET image_path='{image}' WHERE name='Taelord'");
        var (_, mainVm, win, vm) = Open();

        // Three cards with one owned gives 33%, two missing and one custom.
        Assert.Equal((3, "1 (33%)", 2, 1), (vm.TotalCards, vm.OwnedDisplay, vm.MissingCards, vm.CustomCards));

        Ui.Click(Ui.Button(win, "BtnGroupSet"));
        Assert.Contains("filter-active", win.FindControl<Button>("BtnGroupSet")!.Classes);
        Assert.Contains("filter-inactive", win.FindControl<Button>("BtnGroupAZ")!.Classes);
        // Set grouping inserts a header row, "set  —  wave", before each set's cards.
        Assert.Equal(["Rise of the Valkyrie  —  Master Set", "Agent Carr", "Raelin", "Utgar's Rage  —  Wave 2", "Taelord"],
            vm.DisplayCards.Select(c => c.IsGroupHeader ? c.GroupHeaderText : c.Name));
        Ui.Click(Ui.Button(win, "BtnFilterOwned"));
        Assert.Equal(["Agent Carr"], vm.DisplayCards.Where(c => !c.IsGroupHeader).Select(c => c.Name));
        Ui.Click(Ui.Button(win, "BtnFilterAll"));
        // "ae" matches Raelin and Taelord but not Agent Carr.
        vm.SearchText = "ae";
        Assert.Equal(["Raelin", "Taelord"], vm.DisplayCards.Where(c => !c.IsGroupHeader).Select(c => c.Name));
        vm.SearchText = "";

        var raelin = Row(vm, "Raelin");
        raelin.Owned = true;
        raelin.FiguresPerCard = 3;
        raelin.Quantity = 2;
        // 6 = 3 figures × 2 copies; owned is now 2 of 3 (67%), and the asterisk marks unsaved
        // edits.
        Assert.Equal((6, "2 (67%)", "💾 Save *"), (raelin.TotalFiguresOwned, vm.OwnedDisplay, vm.SaveButtonText));
        await raelin.ToggleCustomCommand.Execute();
        raelin.IsWishlist = true;
        Assert.Equal(2, vm.CustomCards);
        // Edits reach the session database at once, before any Save: owned 1, quantity 2, figures
        // 3, custom 1.
        Assert.Equal("1|2|3|1", Scalar(DatabaseService.SessionDbPath,
            "SELECT owned||'|'||quantity||'|'||figures_per_card||'|'||custom FROM cards WHERE name='Raelin'"));
        // The wishlist flag goes to wishlist.json in the data folder, not to the cards table.
        Assert.Contains("Raelin", File.ReadAllText(Path.Combine(folder, "wishlist.json")));

        // The window's NavigateToCard callback sets the main view model's current card.
        win.NavigateToCard!("Taelord");
        Assert.Equal("Taelord", mainVm.CurrentCard!.Name);

        await Row(vm, "Taelord").DeleteCommand.Execute();
        // Deleting a card also deletes its image file and its session row.
        Assert.False(File.Exists(image));
        Assert.Equal(0L, Scalar(DatabaseService.SessionDbPath, "SELECT COUNT(*) FROM cards WHERE name='Taelord'"));
        Assert.Equal(2, vm.TotalCards);
    }

    [AvaloniaFact]
    public async Task Save_CommitsWithBackup_SaveAsSwitchesToTheCopyUntilReturn()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Sgt. Drake Alexander", owned: false, quantity: 0);
        string copy = TempFile(".db");
        var (_, _, _, vm) = Open(saveTo: copy);
        Row(vm, "Sgt. Drake Alexander").Owned = true;

        await vm.SaveCommand.Execute();
        // Save copies the session into the real database and leaves a numbered backup beside it;
        // the session file stays in use.
        Assert.Equal(1L, Scalar(DatabaseService.RealDbPath, "SELECT owned FROM cards"));
        Assert.True(File.Exists(Path.Combine(DatabaseService.GetDataFolder(), "heroscape_backup_1.db")));
        Assert.True(File.Exists(DatabaseService.SessionDbPath));
        Assert.Equal("💾 Save", vm.SaveButtonText);

        await vm.SaveAsCommand.Execute();
        // Save As writes a copy to the chosen path and switches the active database to it, shown
        // by the external-database banner.
        Assert.Equal(1L, Scalar(copy, "SELECT COUNT(*) FROM cards"));
        Assert.Equal(copy, DatabaseService.ActiveDbPath);
        Assert.True(vm.IsExternalDatabase);
        Assert.Contains(Path.GetFileName(copy), vm.ExternalDatabaseBanner);

        await vm.ReturnToMyDatabaseCommand.Execute();
        Assert.False(vm.IsExternalDatabase);
    }

    [AvaloniaFact]
    public async Task ExportPackage_HoldsTheSavedDatabaseAndCardImages()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Syvarris");
        File.WriteAllBytes(Path.Combine(DatabaseService.GetImageFolder(), "Syvarris.png"), [1]);
        string pkg = TempFile(".hsmpkg");
        var (_, _, _, vm) = Open(saveTo: pkg);
        // Saves first so the exported database holds the card.
        await vm.SaveCommand.Execute();

        await vm.ExportPackageCommand.Execute();
        using var zip = ZipFile.OpenRead(pkg);
        // A package is a zip holding heroscape.db and the images under card_images/.
        Assert.Equal(["card_images/Syvarris.png", "heroscape.db"], zip.Entries.Select(e => e.FullName).Order());
    }

    /// <summary>A package made from its own collection: Agent Carr (new stats, ability, image) and the squad Krav Maga Agents, bonded.</summary>
    private static string MakePackage(out string dbFile)
    {
        TestData.FreshDataFolder();
        int carr = TestData.AddCard("Agent Carr", life: 9, owned: false, quantity: 0);
        TestData.AddAbility(carr, "Sword of Reckoning", "new text");
        TestData.AddCard("Krav Maga Agents", type: "Common Squad", owned: true, quantity: 3, figures: 3);
        File.WriteAllBytes(Path.Combine(DatabaseService.GetImageFolder(), "Agent Carr.png"), [7]);
        Exec($"UPDATE cards SET image_path='{Path.Combine(DatabaseService.GetImageFolder(), "Agent Carr.png")}' WHERE name='Agent Carr'");
        DatabaseService.AddBond("Agent Carr", "Krav Maga Agents");
        // Commits so RealDbPath, which is both copied and zipped below, holds these cards.
        DatabaseService.CommitSession();
        dbFile = TempFile(".db");
        File.Copy(DatabaseService.RealDbPath, dbFile);
        string pkg = TempFile(".hsmpkg");
        // Uses the same entry names the export produces, so the import reads it as a real package.
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(DatabaseService.RealDbPath, "heroscape.db");
            zip.CreateEntryFromFile(Path.Combine(DatabaseService.GetImageFolder(), "Agent Carr.png"), "card_images/Agent Carr.png");
        }
        return pkg;
    }

    /// <summary>My own collection: Agent Carr owned twice with old stats, and Raelin.</summary>
    private static void MyCollection()
    {
        TestData.FreshDataFolder();
        // Same name as the package's card but different life, ownership and custom flag, so merge
        // rules can be told apart.
        TestData.AddCard("Agent Carr", life: 4, owned: true, quantity: 2, custom: true);
        TestData.AddCard("Raelin");
    }

    [AvaloniaFact]
    public async Task ImportPackage_CancelViewAndMerge()
    {
        string pkg = MakePackage(out _);
        MyCollection();
        var o = Open(openFile: pkg, choice: "cancel");
        await o.Vm.ImportPackageCommand.Execute();
        // "cancel" leaves the collection untouched.
        Assert.Equal(2, o.Vm.TotalCards);

        o.Vm.ImportChoiceAsync = (_, _) => Task.FromResult<string?>("view");
        await o.Vm.ImportPackageCommand.Execute();
        Assert.True(o.Vm.IsExternalDatabase);
        // Viewing opens the package as an external database; the main window's banner and card
        // list follow it until return.
        Assert.Contains(Path.GetFileNameWithoutExtension(pkg), o.MainVm.ExternalDatabaseBanner);
        Assert.Equal(["Agent Carr", "Krav Maga Agents"], o.Vm.DisplayCards.Select(c => c.Name));
        Assert.Equal(["Agent Carr", "Krav Maga Agents"], o.MainVm.AllCardNames);
        await o.Vm.ReturnToMyDatabaseCommand.Execute();
        Assert.Equal(["Agent Carr", "Raelin"], o.MainVm.AllCardNames);

        string notADatabase = TempFile(".db");                  // viewing a file that is no database says so
        File.WriteAllText(notADatabase, "hello");
        var messages = new List<string>();
        (o.Vm.OpenFileAsync, o.Vm.ShowMessage) = ((_, _) => Task.FromResult<string?>(notADatabase), (m, _) => { messages.Add(m); return Task.CompletedTask; });
        await o.Vm.ImportPackageCommand.Execute();
        // The failure is reported through ShowMessage as a single message.
        Assert.StartsWith("Couldn't load the cards:", Assert.Single(messages));
        await o.Vm.ReturnToMyDatabaseCommand.Execute();
        o.Vm.OpenFileAsync = (_, _) => Task.FromResult<string?>(pkg);

        o.Vm.ImportChoiceAsync = (_, _) => Task.FromResult<string?>("merge");
        await o.Vm.ImportPackageCommand.Execute();
        // Merge gives the union of both collections.
        Assert.Equal(["Agent Carr", "Krav Maga Agents", "Raelin"], o.Vm.DisplayCards.Select(c => c.Name));
        // Merge rules: an existing card takes the incoming stats, abilities and image but keeps owned/quantity/custom;
        // a new card comes with its own values; bonds follow.
        string session = DatabaseService.SessionDbPath;
        // Life 9 comes from the package; owned 1, quantity 2 and custom 1 stay from my collection.
        Assert.Equal("9|1|2|1", Scalar(session, "SELECT life||'|'||owned||'|'||quantity||'|'||custom FROM cards WHERE name='Agent Carr'"));
        Assert.Equal("Sword of Reckoning", Scalar(session, "SELECT a.name FROM abilities a JOIN cards c ON c.id=a.card_id WHERE c.name='Agent Carr'"));
        Assert.Equal(Path.Combine(DatabaseService.GetImageFolder(), "Agent Carr.png"),
            Scalar(session, "SELECT image_path FROM cards WHERE name='Agent Carr'"));
        // Krav Maga Agents is new, so it keeps the package's 3 copies and 3 figures.
        Assert.Equal((3, 3), (Row(o.Vm, "Krav Maga Agents").Quantity, Row(o.Vm, "Krav Maga Agents").FiguresPerCard));
        // The package's bond comes across as the only bond.
        Assert.Equal(1L, Scalar(session, "SELECT COUNT(*) FROM bonding"));
    }

    [AvaloniaFact]
    public async Task ImportReplace_AsksFirstThenSwapsTheCollection_APlainDbImportsAlike()
    {
        string pkg = MakePackage(out string db);
        MyCollection();
        var o = Open(confirm: false, openFile: pkg, choice: "replace");
        await o.Vm.ImportPackageCommand.Execute();
        // Replace asks first; a "no" leaves the collection as it was.
        Assert.Equal(["Agent Carr", "Raelin"], o.Vm.DisplayCards.Select(c => c.Name));

        o.Vm.ConfirmAsync = (_, _) => Task.FromResult(true);
        await o.Vm.ImportPackageCommand.Execute();
        Assert.Equal(["Agent Carr", "Krav Maga Agents"], o.Vm.DisplayCards.Select(c => c.Name));
        // After replacing, the real database points the image at this collection's own image
        // folder, so the package image was unpacked there.
        Assert.Equal(Path.Combine(DatabaseService.GetImageFolder(), "Agent Carr.png"),
            Scalar(DatabaseService.RealDbPath, "SELECT image_path FROM cards WHERE name='Agent Carr'"));
        // The session database is still in place after the swap.
        Assert.True(File.Exists(DatabaseService.SessionDbPath));

        MyCollection();
        o = Open(openFile: db, choice: "view");
        await o.Vm.ImportPackageCommand.Execute();
        // A plain .db file is viewed in place: the active path is the file itself.
        Assert.Equal(db, DatabaseService.ActiveDbPath);
        await o.Vm.ReturnToMyDatabaseCommand.Execute();
        o.Vm.ImportChoiceAsync = (_, _) => Task.FromResult<string?>("merge");
        await o.Vm.ImportPackageCommand.Execute();
        // Merge and replace from a plain database give the same results as from a package.
        Assert.Equal(["Agent Carr", "Krav Maga Agents", "Raelin"], o.Vm.DisplayCards.Select(c => c.Name));
        o.Vm.ImportChoiceAsync = (_, _) => Task.FromResult<string?>("replace");
        await o.Vm.ImportPackageCommand.Execute();
        Assert.Equal(["Agent Carr", "Krav Maga Agents"], o.Vm.DisplayCards.Select(c => c.Name));
    }

    [AvaloniaFact]
    public async Task Wishlist_MovesOutOfTheCardsTable_SurvivesARestartAndFeedsTheArmyWishlist()
    {
        // A database from before the wishlist store: InitialiseSession moves its columns to wishlist.json and zeroes them.
        TestData.FreshDataFolder();
        TestData.AddCard("Grimnak");
        TestData.AddCard("Deathwalker 9000");
        // Sets the old wishlist columns directly, then commits so the real database holds them.
        Exec("UPDATE cards SET wishlist=1, wishlist_qty=2 WHERE name='Grimnak'");
        DatabaseService.CommitSession();
        // Removing wishlist.json leaves the cards table as the only wishlist source for
        // InitialiseSession.
        File.Delete(Path.Combine(DatabaseService.GetDataFolder(), "wishlist.json"));
        DatabaseService.InitialiseSession();
        // The lowercase lookup succeeding shows IsWishlisted ignores case.
        Assert.Equal((true, 2), (WishlistStore.IsWishlisted("grimnak"), WishlistStore.GetQty("Grimnak")));
        // The migrated columns are zeroed in the real database.
        Assert.Equal(0L, Scalar(DatabaseService.RealDbPath, "SELECT SUM(wishlist) FROM cards"));

        // Built without a window, reading the same wishlist store.
        var vm = new CollectionViewModel();
        Assert.True(vm.DisplayCards.First(c => c.Name == "Grimnak").IsWishlist);
        vm.DisplayCards.First(c => c.Name == "Deathwalker 9000").IsWishlist = true;
        vm.DisplayCards.First(c => c.Name == "Grimnak").IsWishlist = false;

        // Restart: the store reads wishlist.json afresh.
        typeof(WishlistStore).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        // The wishlist group shows only wishlisted cards: Deathwalker 9000 added, Grimnak removed.
        vm = new CollectionViewModel { GroupMode = "wishlist" };
        Assert.Equal(["Deathwalker 9000"], vm.DisplayCards.Select(c => c.Name));

        var armyCards = new ObservableCollection<ArmyCardItem>();
        // The army's wishlist loader fills the supplied collection from the same store.
        await new ArmyViewModel(armyCards).LoadWishlistCommand.Execute();
        Assert.Equal(["Deathwalker 9000"], armyCards.Select(c => c.Name));
    }
}
