/*
 * Tests the automatic army generator in two ways. The first is through the main window's Auto
 * Build button and the dialog it opens in a headless Avalonia session. The second is by calling
 * ArmyGeneratorService.Generate directly with hand-built ArmyConstraints. Each test first seeds a
 * fresh data folder through TestData, plus bonds through DatabaseService.AddBond, so the generator
 * sees only those cards. The checks cover the points window, figure cap, hero-count modes,
 * bonding, per-card copy caps, every card filter and the exact wording of each failure summary.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;
using Xunit;

namespace HeroscapeCardManager.Tests;

public class AutoBuildTests
{
    /// <summary>
    /// Needs an exact text match on a TextBlock that is effectively visible, so a message inside a
    /// collapsed parent does not count as shown.
    /// </summary>
    private static bool Shows(Window w, string text) =>
        w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);

    [AvaloniaFact]
    public void AutoBuild_FromMainWindow_GeneratesExcludesExplainsFailureAndSendsToArmy()
    {
        TestData.FreshDataFolder();
        // Sgt. Drake is the only hero left once the Master Set filter drops Grimnak, who sits in
        // Age of Annihilation.
        TestData.AddCard("Sgt. Drake", "Jandar", 110);
        TestData.AddCard("Grimnak", "Utgar", 120, set: "Age of Annihilation", species: "Orc");
        TestData.AddCard("Tarn Vikings", "Jandar", 50, "Common Squad", figures: 4, quantity: 2);
        TestData.AddCard("Airborne Elite", "Jandar", 110, "Unique Squad", figures: 4);
        // This bond is the only hero+squad pair, and 110 + 110 reaches the 220 target exactly.
        DatabaseService.AddBond("Sgt. Drake", "Airborne Elite");
        var main = new MainView { DataContext = new MainViewModel() };
        main.Show();
        Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(main, "BtnAutoBuild"));
        // The Auto Build dialog must be the main window's single owned window; any other count
        // fails here.
        var win = Assert.IsType<AutoBuildView>(Assert.Single(main.OwnedWindows));
        var vm = (AutoBuildViewModel)win.DataContext!;
        // Flushes queued dispatcher work so the dialog's controls exist before its visual tree is
        // searched below.
        Dispatcher.UIThread.RunJobs();

        // Constraints: 220 pts, exactly 1 hero who bonds a squad, only the Master Set (ticked by its wave).
        vm.PointsTargetText = "220";
        // The hero-mode box is found by its "Exactly" item; index 0 must map to
        // HeroCountMode.Exactly, as the next line checks.
        win.GetVisualDescendants().OfType<ComboBox>().First(c => c.Items.Contains("Exactly")).SelectedIndex = 0;
        Assert.Equal(HeroCountMode.Exactly, vm.Constraints.HeroMode);
        vm.HeroCountText = "1";
        vm.BondingHeroCountText = "1";
        vm.SetModeChoice = "Include only selected sets";
        // Ticking a wave header row is expected to tick every set under it, which the next line
        // checks for Rise of the Valkyrie.
        vm.SetFilterRows.First(r => r.IsHeader && r.WaveLabel == "Master Set").IsSelected = true;
        Assert.True(vm.SetFilterRows.Single(r => r.SetName == "Rise of the Valkyrie").IsSelected);

        // Excluding the bonded squad leaves no bonding pair; ✕ lifts the exclusion.
        vm.ExcludeSearchText = "Airborne Elite";
        // "Add" moves the search text into Constraints.ExcludedCardNames.
        Ui.Click(Ui.Button(win, "Add"));
        Ui.Click(Ui.Button(win, "Generate Army"));
        // With Airborne Elite excluded, Drake has no squad to bond, so the one required bonding
        // pair cannot be formed and the reason is displayed.
        Assert.True(Shows(win, "Couldn't generate an army"));
        Assert.True(Shows(win, "Not enough hero+squad bonding pairs available within your filters."));
        Ui.Click(Ui.Button(win, "BtnRemoveExclude"));
        Assert.Empty(vm.Constraints.ExcludedCardNames);
        // The ✕ button belongs to the removed exclusion row, so it must vanish from the visual
        // tree along with it.
        Assert.DoesNotContain(win.GetVisualDescendants().OfType<Button>(), b => b.Name == "BtnRemoveExclude");

        Ui.Click(Ui.Button(win, "Generate Army"));
        Assert.True(vm.HasGeneratedArmy);
        // Order() sorts the names so the check does not depend on the order the generator placed
        // cards.
        Assert.Equal(new[] { "Airborne Elite", "Sgt. Drake" }, vm.GeneratedPreview.Select(c => c.Name).Order());
        // 5 figures is Drake's single figure plus the four of Airborne Elite.
        Assert.True(Shows(win, "220 pts  ·  5 figures  ·  1 heroes (1 bonding)"));
        Assert.False(Shows(win, "Couldn't generate an army"));

        Ui.Click(Ui.Button(win, "Send to Army Builder"));
        var mvm = (MainViewModel)main.DataContext!;
        Assert.Equal(2, mvm.ArmyCards.Count);
        Assert.Equal(220, mvm.PointsUsed);
        // 280 remaining alongside 220 used implies the main view model's 500-point budget.
        Assert.Equal(280, mvm.PointsRemaining);
        // Sending the army closes the dialog.
        Assert.Empty(main.OwnedWindows);
        main.Close();
    }

    /// <summary>Three unique heroes (100 each; Hero A bonds Squad X) and four squads (100 each).</summary>
    private static void SeedHeroesAndSquads()
    {
        TestData.FreshDataFolder();
        foreach (var h in new[] { "Hero A", "Hero B", "Hero C" }) TestData.AddCard(h, cost: 100);
        // Squad X is owned three times; Squad Y has two copies but is unique, so it may appear
        // only once.
        TestData.AddCard("Squad X", cost: 100, type: "Common Squad", figures: 4, quantity: 3);
        TestData.AddCard("Squad Y", cost: 100, type: "Unique Squad", figures: 3, quantity: 2);
        TestData.AddCard("Squad Z", cost: 100, type: "Common Squad", figures: 3);
        TestData.AddCard("Squad W", cost: 100, type: "Common Squad", figures: 3);
        DatabaseService.AddBond("Hero A", "Squad X");
    }

    /// <summary>
    /// Each row gives hero mode, hero count and bonding-hero count against a 400-point target and a
    /// 16-figure cap.
    /// </summary>
    [Theory]
    [InlineData(HeroCountMode.Exactly, 2, 0)]
    [InlineData(HeroCountMode.AtMost, 1, 0)]
    [InlineData(HeroCountMode.AtLeast, 3, 0)]
    [InlineData(HeroCountMode.Exactly, 1, 1)]
    public void Generate_KeepsPointsHeroModeBondingAndCopyCaps(HeroCountMode mode, int heroes, int bonding)
    {
        SeedHeroesAndSquads();
        var army = ArmyGeneratorService.Generate(new ArmyConstraints
            { PointsTarget = 400, HeroMode = mode, HeroCount = heroes, BondingHeroCount = bonding, FigureLimit = 16 });

        Assert.True(army.IsValid, army.Summary);
        // The test accepts 40 points either side of the 400 target.
        Assert.InRange(army.TotalPoints, 360, 440);
        Assert.InRange(army.TotalFigures, 1, 16);
        int heroCount = army.Cards.Count(c => c.UnitType.Contains("Hero"));
        Assert.Equal(heroCount, army.HeroCount);
        if (mode == HeroCountMode.Exactly) Assert.Equal(heroes, heroCount);
        if (mode == HeroCountMode.AtMost) Assert.True(heroCount <= heroes);
        if (mode == HeroCountMode.AtLeast) Assert.True(heroCount >= heroes);
        // Assert.Subset takes the superset first: Hero A and Squad X must both be in the army when
        // bonding is asked for.
        if (bonding > 0) Assert.Subset(army.Cards.Select(c => c.Name).ToHashSet(), new HashSet<string> { "Hero A", "Squad X" });
        // Copy cap: Squad X may appear up to its three owned copies, and every other card at most
        // once.
        Assert.All(army.Cards.GroupBy(c => c.Name), g => Assert.True(g.Count() <= (g.Key == "Squad X" ? 3 : 1)));
    }

    [Fact]
    public void Generate_AtMostPlacesHeroesWhenSquadsFallShortOfThePoints()
    {
        SeedHeroesAndSquads();   // the fill takes every owned copy of a squad (Squad X three times), a unique squad once: 600 pts
        var army = ArmyGeneratorService.Generate(new ArmyConstraints { PointsTarget = 800, HeroMode = HeroCountMode.AtMost, HeroCount = 2 });

        Assert.True(army.IsValid, army.Summary);
        // The remaining 200 points can only come from two 100-point heroes, the AtMost limit.
        Assert.Equal((800, 2), (army.TotalPoints, army.HeroCount));
        Assert.Equal((3, 1), (army.Cards.Count(c => c.Name == "Squad X"), army.Cards.Count(c => c.Name == "Squad Y")));
    }

    [Fact]
    public void Generate_ExplainsWhyNoArmyFits()
    {
        SeedHeroesAndSquads();
        // Asserts the generation failed and returns its summary for comparison.
        string Why(ArmyConstraints c) { var a = ArmyGeneratorService.Generate(c); Assert.False(a.IsValid); return a.Summary; }

        // Rejected before any search, since the bonding count exceeds the hero count.
        Assert.Equal("Bonding heroes (2) can't exceed total heroes (1).",
            Why(new() { HeroMode = HeroCountMode.Exactly, HeroCount = 1, BondingHeroCount = 2 }));
        // Only three heroes are seeded, so four cannot be found.
        Assert.Equal("Only 3 heroes available within your filters; need 4.",
            Why(new() { HeroMode = HeroCountMode.AtLeast, HeroCount = 4 }));
        // Only Hero A has a bond, so two bonding heroes are impossible.
        Assert.Equal("Not enough hero+squad bonding pairs available within your filters.",
            Why(new() { HeroMode = HeroCountMode.AtLeast, BondingHeroCount = 2 }));
        Assert.Equal("No valid army: couldn't reach 400 pts within other constraints.",
            Why(new() { PointsTarget = 400, FigureLimit = 3 }));   // one 3-figure squad at most
        // Three 100-point heroes alone exceed a 200-point target.
        Assert.Equal("No valid army: couldn't satisfy hero count requirement (AtLeast: 3).",
            Why(new() { PointsTarget = 200, HeroMode = HeroCountMode.AtLeast, HeroCount = 3 }));

        // Two heroes bond the same squad: the owned copy runs out, or the unique squad would appear twice.
        DatabaseService.AddBond("Hero B", "Squad Z");
        DatabaseService.AddBond("Hero C", "Squad Z");
        // With Hero A excluded, Heroes B and C both bond only Squad Z, which has one owned copy.
        Assert.Equal("No valid army: couldn't place all 2 bonding heroes with their squads.",
            Why(new() { PointsTarget = 400, HeroMode = HeroCountMode.Exactly, HeroCount = 2, BondingHeroCount = 2,
                ExcludedCardNames = { "Hero A" } }));
        DatabaseService.AddBond("Hero B", "Squad Y");
        DatabaseService.AddBond("Hero C", "Squad Y");
        // With Squad Z excluded too, both bond only the unique Squad Y; this case gets the generic
        // message.
        Assert.Equal("No valid army could be built with your constraints.",
            Why(new() { PointsTarget = 400, HeroMode = HeroCountMode.Exactly, HeroCount = 2, BondingHeroCount = 2,
                ExcludedCardNames = { "Hero A", "Squad Z" } }));
    }

    [Fact]
    public void Generate_DrawsOnlyFromCardsPassingTheFilters()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Classic Squad", "Jandar", 100, "Common Squad");
        TestData.AddCard("Renegade Squad", "Utgar", 100, "Common Squad", species: "Orc", set: "Age of Annihilation");
        TestData.AddCard("Custom Squad", "Jandar", 100, "Common Squad", species: "Elf", custom: true);
        TestData.AddCard("Unowned Squad", "Vydar", 100, "Common Squad", owned: false, quantity: 0);
        // Fixes the target at 100 so exactly one 100-point card answers; returns its name, or the
        // failure summary.
        string Pick(ArmyConstraints c)
        {
            c.PointsTarget = 100;
            var a = ArmyGeneratorService.Generate(c);
            return a.IsValid ? string.Join(",", a.Cards.Select(x => x.Name)) : a.Summary;
        }

        // Only the Age of Annihilation card passes the Renegade publisher filter.
        Assert.Equal("Renegade Squad", Pick(new() { PublisherFilter = "Renegade" }));
        // Custom Squad shares the default set but ExcludeCustoms drops it, and Unowned Squad is
        // not owned.
        Assert.Equal("Classic Squad", Pick(new() { SetMode = SetFilterMode.IncludeOnlySelected,
            SelectedSets = { "Rise of the Valkyrie" }, ExcludeCustoms = true }));
        Assert.Equal("Renegade Squad", Pick(new() { SetMode = SetFilterMode.ExcludeSelected, SelectedSets = { "Rise of the Valkyrie" } }));
        // Allegiance and species filters combine; only the Jandar Elf passes both.
        Assert.Equal("Custom Squad", Pick(new() { Allegiances = { "Jandar" }, Species = { "Elf" } }));
        Assert.Equal("Unowned Squad", Pick(new() { Allegiances = { "Vydar" }, AllowUnowned = true }));
        // The only Vydar card is unowned, and AllowUnowned is false.
        Assert.Equal("No cards available matching your filters.", Pick(new() { Allegiances = { "Vydar" } }));
        Assert.Equal("No cards available matching your filters.",
            Pick(new() { PublisherFilter = "Renegade", ExcludedCardNames = { "Renegade Squad" } }));
        // No card passes both the Classic publisher filter and the Utgar allegiance, so the
        // filters must be combined rather than alternatives.
        Assert.Equal("No cards available matching your filters.",
            Pick(new() { PublisherFilter = "Classic", Allegiances = { "Utgar" } }));
    }
}
