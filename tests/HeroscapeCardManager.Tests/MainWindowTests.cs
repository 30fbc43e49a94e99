/*
 * Drives the program's real main window and view model on Avalonia's headless platform. Each test
 * starts a fresh temporary data folder, seeds cards straight into the session database through
 * TestData, and only then calls Open. It then acts through physical key presses, Ui button clicks
 * or view-model properties, and checks the resulting text, the current card, the owned windows and
 * the database rows. Ui.Answer clicks a button in the newest window the main window owns, which is
 * how confirmations and refusals are dismissed. Count reads a database file directly, so the tests
 * can tell what reached the real file and what stayed in the session copy.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;
using Microsoft.Data.Sqlite;
using System.Reactive.Linq;
using Avalonia.VisualTree;

namespace HeroscapeCardManager.Tests;

/// <summary>
/// Tests run one at a time because TestApp turns off parallel runs, and every test repoints shared
/// static state in DatabaseService and the process environment.
/// </summary>
public class MainWindowTests
{
    /// <summary>The main window as App creates it.</summary>
    private static (MainView win, MainViewModel vm) Open()
    {
        var vm = new MainViewModel();
        var win = new MainView { DataContext = vm };
        win.Show();
        // RunJobs drains queued dispatcher work, so bindings and layout have run before the test
        // reads properties or looks for buttons.
        Dispatcher.UIThread.RunJobs();
        return (win, vm);
    }

    /// <summary>
    /// Seeds cards in this insertion order: a 100-point card with one ability, a 110-point card of
    /// a second allegiance, and a 120-point card from a second set with a different species. The
    /// browse and filter tests depend on this order and these costs.
    /// </summary>
    private static void SeedThree()
    {
        int a = TestData.AddCard("Agent Carr", "Vydar", 100, set: "Rise of the Valkyrie");
        TestData.AddAbility(a, "Sword of Reckoning", "Roll 4 attack dice.");
        TestData.AddCard("Drake Alexander", "Jandar", 110, set: "Rise of the Valkyrie");
        TestData.AddCard("Grimnak", "Utgar", 120, type: "Unique Hero", set: "Age of Annihilation", species: "Orc");
    }

    private static long Count(string dbPath, string sql)
    {
        // Pooling is off, so disposing really closes the file; the query sees what is on disk
        // rather than going through the program's connection.
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False;");
        conn.Open();
        // The cast holds for SQLite integer results such as COUNT(*), which come back as long.
        return (long)new SqliteCommand(sql, conn).ExecuteScalar()!;
    }

    [AvaloniaFact]
    public void Start_FreshDataFolderOpensOnAnEmptyCollection()
    {
        string folder = TestData.FreshDataFolder();
        var (win, vm) = Open();
        // Starting the session and window is enough to create the database file, even with no
        // cards.
        Assert.True(File.Exists(Path.Combine(folder, "heroscape.db")));
        Assert.Equal("0 / 0 cards", vm.CardCountText);
        Assert.Null(vm.CurrentCard);
        win.Close();
    }

    [AvaloniaFact]
    public void Browse_ArrowKeysAndButtonsStepAndWrapThroughTheCards()
    {
        TestData.FreshDataFolder();
        SeedThree();
        var (win, vm) = Open();
        Assert.Equal("Agent Carr", vm.CurrentCard!.Name);
        Assert.Equal("Cost: 100 pts", vm.CostText);
        Assert.Equal("Sword of Reckoning", Assert.Single(vm.CurrentCardAbilities).Name);
        Assert.Equal("3 / 3 cards", vm.CardCountText);

        // KeyPressQwerty goes through the window's input handling rather than calling the command
        // directly.
        win.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        Assert.Equal("Drake Alexander", vm.CurrentCard!.Name);
        // Starting from the second card, two Next clicks reach the third card and then wrap to the
        // first.
        Ui.Click(Ui.Button(win, "Next ▶"));
        Ui.Click(Ui.Button(win, "Next ▶"));
        Assert.Equal("Agent Carr", vm.CurrentCard!.Name);   // wraps to the first
        win.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.None);
        Assert.Equal("Grimnak", vm.CurrentCard!.Name);      // and back to the last
        win.Close();
    }

    [AvaloniaFact]
    public void SearchAndFilters_NarrowTheListAndSearchClearsFiltersWhenNeeded()
    {
        TestData.FreshDataFolder();
        SeedThree();
        var (win, vm) = Open();

        // Filters apply as soon as the property is set; only the 110-point card has this
        // allegiance.
        vm.SelectedAllegiance = "Jandar";
        Assert.Equal("Drake Alexander", vm.CurrentCard!.Name);
        // Execute returns an observable that runs the command only when subscribed, so Subscribe
        // is needed here.
        vm.NextCardCommand.Execute().Subscribe();
        Assert.Equal("Drake Alexander", vm.CurrentCard!.Name); // only one card matches

        vm.SelectedAllegiance = "All";
        vm.FilterRenegade = true;                               // Age of Annihilation is a Renegade set
        Assert.Equal("Grimnak", vm.CurrentCard!.Name);

        vm.SelectedSearchItem = "Agent Carr";                   // outside the filter: filters are cleared
        Assert.Equal("Agent Carr", vm.CurrentCard!.Name);
        Assert.False(vm.FilterRenegade);
        vm.NextCardCommand.Execute().Subscribe();
        Assert.Equal("Drake Alexander", vm.CurrentCard!.Name);

        // The 0–100 band keeps the 100-point card, so its upper bound is inclusive.
        vm.SelectedCost = "0–100";
        Assert.Equal("Agent Carr", vm.CurrentCard!.Name);
        // Clear resets every filter, and the cost choice goes back to All.
        Ui.Click(Ui.Button(win, "Clear"));
        Assert.Equal("All", vm.SelectedCost);
        win.Close();
    }

    [AvaloniaFact]
    public void CardDetail_DoubleClickOpensItAndItsNextMovesBothWindows()
    {
        TestData.FreshDataFolder();
        SeedThree();
        var (win, vm) = Open();
        var border = win.FindControl<Border>("CardImageBorder")!;
        // The point is 20 pixels below the top at the border's horizontal centre, converted into
        // window coordinates for the mouse calls.
        var centre = border.TranslatePoint(new Avalonia.Point(border.Bounds.Width / 2, 20), win)!.Value;
        // Two press and release pairs at the same point, with no time passing between them, count
        // as a double-click.
        for (int i = 0; i < 2; i++)
        {
            win.MouseDown(centre, MouseButton.Left);
            win.MouseUp(centre, MouseButton.Left);
        }
        Dispatcher.UIThread.RunJobs();
        // The detail dialog must be the only window the main window owns.
        var detail = Assert.IsType<CardDetailDialog>(Assert.Single(win.OwnedWindows));
        Assert.Equal("Agent Carr", detail.FindControl<TextBlock>("TitleText")!.Text);

        // Next in the dialog moves the view model's current card as well, and the dialog's title
        // follows it.
        Ui.Click(Ui.Button(detail, "BtnNext"));
        Assert.Equal("Drake Alexander", vm.CurrentCard!.Name);
        Assert.Equal("Drake Alexander", detail.FindControl<TextBlock>("TitleText")!.Text);
        win.Close();
    }

    [AvaloniaFact]
    public void Bonds_SuggestionAddsBothWaysAfterConfirmAndCrossRemovesIt()
    {
        TestData.FreshDataFolder();
        SeedThree();
        var (win, vm) = Open();
        // A lower-case part of a name is enough to match. The current card is not offered, so the
        // single suggestion is the other matching card.
        vm.BondSearchText = "drake";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { "Drake Alexander" }, vm.BondSuggestions);

        Ui.Click(Ui.Button(win, "BtnBondSuggestion"));
        // A bond needs confirmation; answering No adds nothing.
        Ui.Answer(win, "No");
        Assert.Empty(vm.CurrentCardBonded);

        Ui.Click(Ui.Button(win, "BtnBondSuggestion"));
        Ui.Answer(win, "Yes");
        Assert.Equal(new[] { "Drake Alexander" }, vm.CurrentCardBonded);
        // The bond is stored both ways: the other card's saved bonds now name the current card.
        Assert.Contains("Agent Carr", DatabaseService.GetAllCards().Single(c => c.Name == "Drake Alexander").Bonded);

        Dispatcher.UIThread.RunJobs();
        // Removing also asks first and clears the bond from both cards.
        Ui.Click(Ui.Button(win, "BtnRemoveBond"));
        Ui.Answer(win, "Yes");
        Assert.Empty(vm.CurrentCardBonded);
        Assert.Empty(DatabaseService.GetAllCards().Single(c => c.Name == "Drake Alexander").Bonded);
        win.Close();
    }

    [AvaloniaFact]
    public void AddToArmy_ShowsRefusalsAndKeepsThePointsAndCrossRemovesARow()
    {
        TestData.FreshDataFolder();
        // A 110-point card with a renegade cost of 90, which lets the renegade switch be checked.
        TestData.AddCard("Sgt. Drake", "Jandar", 110, type: "Unique Hero", renegade: 90);
        var (win, vm) = Open();
        // The limit is set as text, the way the text box supplies it: 300 minus 110 leaves 190.
        vm.PointsLimitText = "300";
        var add = Ui.Button(win, "Add to Army");

        Ui.Click(add);
        Assert.Equal(110, vm.PointsUsed);
        Assert.Equal(190, vm.PointsRemaining);

        Ui.Click(add);                                          // a second Unique Hero is refused
        Assert.Single(vm.ArmyCards);
        // The refusal appears as a window owned by the main window. It is closed with OK before
        // the test goes on.
        var refusal = Assert.Single(win.OwnedWindows);
        Assert.Contains("is a Unique Hero and is already in your army",
            Ui.Texts(refusal));
        Ui.Answer(win, "OK");

        // Switching to renegade points recounts the same army at 90.
        vm.UseRenegadePoints = true;
        Assert.Equal(90, vm.PointsUsed);
        vm.UseRenegadePoints = false;

        // Removing the only row gives back the full 300 points.
        Ui.Click(Ui.Button(win, "BtnRemoveArmy"));
        Assert.Empty(vm.ArmyCards);
        Assert.Equal(300, vm.PointsRemaining);
        win.Close();
    }

    [AvaloniaFact]
    public async Task ArmyRules_OwnershipAndCopiesAreCheckedUnlessUnownedAllowed()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Marro Warriors", "Utgar", 50, type: "Common Squad", owned: true, quantity: 1);
        TestData.AddCard("Tarn Viking Warriors", "Jandar", 50, type: "Common Squad", owned: false, quantity: 0);
        // No window here: the view model is used alone, and ShowArmyError is replaced so refusals
        // are collected instead of shown.
        var vm = new MainViewModel();
        var errors = new List<string>();
        vm.ShowArmyError = msg => { errors.Add(msg); return Task.CompletedTask; };

        // The current card starts as the first seeded card, owned once. The second add is
        // therefore refused as a second copy.
        await vm.AddToArmyCommand.Execute();
        await vm.AddToArmyCommand.Execute();                    // only one owned
        Assert.Single(vm.ArmyCards);
        Assert.StartsWith("You only own 1 of Marro Warriors", errors.Last());

        vm.NavigateToCardByName("Tarn Viking Warriors");
        await vm.AddToArmyCommand.Execute();
        Assert.StartsWith("You don't own Tarn Viking Warriors", errors.Last());

        // With AllowUnowned set, neither the ownership check nor the copy check applies. The
        // unowned card and a second copy are both added, giving three rows and still only the two
        // earlier errors.
        vm.AllowUnowned = true;
        await vm.AddToArmyCommand.Execute();
        vm.NavigateToCardByName("Marro Warriors");
        await vm.AddToArmyCommand.Execute();
        Assert.Equal(3, vm.ArmyCards.Count);
        Assert.Equal(2, errors.Count);
    }

    [AvaloniaFact]
    public void Closing_AsksOnlyWhenChangedAndSaveDiscardCancelDoWhatTheySay()
    {
        string folder = TestData.FreshDataFolder();
        SeedThree();                                            // written to the session copy only
        string realDb = Path.Combine(folder, "heroscape.db");

        var (win, _) = Open();
        // Logging a change marks the session as changed, and that is what makes closing ask a
        // question.
        DatabaseService.LogChange("add", "three cards");
        win.Close();
        // Cancel stops the close, so the window stays shown.
        Ui.Answer(win, "Cancel");
        Assert.True(win.IsVisible);

        win.Close();
        Ui.Answer(win, "Discard Changes");
        Assert.False(win.IsVisible);
        // Discarding leaves the real file as it was before the session, with no cards.
        Assert.Equal(0, Count(realDb, "SELECT COUNT(*) FROM cards"));

        TestData.FreshDataFolder();
        SeedThree();
        // The folder changed with the new session, so the real path is built again.
        realDb = Path.Combine(DatabaseService.GetDataFolder(), "heroscape.db");
        (win, _) = Open();
        DatabaseService.LogChange("add", "three cards");
        win.Close();
        Ui.Answer(win, "Save and Exit");
        Assert.False(win.IsVisible);
        // Saving copies the session's three cards into the real file and fills the first backup
        // slot.
        Assert.Equal(3, Count(realDb, "SELECT COUNT(*) FROM cards"));
        Assert.True(File.Exists(Path.Combine(DatabaseService.GetDataFolder(), "heroscape_backup_1.db")));

        DatabaseService.InitialiseSession();                    // no change: closes without asking
        (win, _) = Open();
        Ui.Click(Ui.Button(win, "BtnAiAssist"));
        // The assistant window is reached through MainView's private _aiAssistWin field by
        // reflection.
        var assistant = (Window)typeof(MainView).GetField("_aiAssistWin", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(win)!;
        Assert.True(assistant.IsVisible);
        // With nothing logged, Close goes through without a question, and the assistant window is
        // hidden with the main window.
        win.Close();
        Assert.False(win.IsVisible);
        Assert.Empty(win.OwnedWindows);
        Assert.False(assistant.IsVisible);                      // the assistant window closes with the main window
    }

    [AvaloniaFact]
    public void Session_CommitRotatesThreeBackupSlotsAndDiscardKeepsTheRealDatabase()
    {
        string folder = TestData.FreshDataFolder();
        string Slot(int i) => Path.Combine(folder, $"heroscape_backup_{i}.db");
        // Each round adds one card, commits it and starts a new session from the real file, so the
        // real file ends with four cards. Slot 1 holds the copy taken before the latest commit (3
        // cards) and slot 3 the oldest one kept (1 card). The slots shift down on each commit and
        // never grow past three.
        for (int round = 1; round <= 4; round++)
        {
            TestData.AddCard($"Card {round}");
            DatabaseService.CommitSession();
            DatabaseService.InitialiseSession();
        }
        Assert.Equal(4, Count(Path.Combine(folder, "heroscape.db"), "SELECT COUNT(*) FROM cards"));
        Assert.Equal(3, Count(Slot(1), "SELECT COUNT(*) FROM cards"));
        Assert.Equal(1, Count(Slot(3), "SELECT COUNT(*) FROM cards"));
        Assert.False(File.Exists(Slot(4)));

        // A card added and then discarded never reaches the real file, which still holds four.
        TestData.AddCard("Thrown away");
        DatabaseService.DiscardSession();
        Assert.Equal(4, Count(Path.Combine(folder, "heroscape.db"), "SELECT COUNT(*) FROM cards"));
    }

    [AvaloniaFact]
    public void Help_OpensAndItsContentsListScrollsToASection()
    {
        TestData.FreshDataFolder();
        var (win, _) = Open();
        Ui.Click(Ui.Button(win, "BtnHelp"));
        var help = Assert.IsType<HelpDialog>(Assert.Single(win.OwnedWindows));
        // Running the queued jobs lets the dialog lay out its contents list and body before a
        // section is chosen.
        Dispatcher.UIThread.RunJobs();
        // Choosing the ninth contents entry should scroll the body, so a vertical offset above
        // zero shows that it moved.
        help.FindControl<ListBox>("ContentsList")!.SelectedIndex = 8;
        Dispatcher.UIThread.RunJobs();
        Assert.True(help.FindControl<ScrollViewer>("BodyScroll")!.Offset.Y > 0);
        win.Close();
    }
}
