/*
 * Drives the Add/Edit card dialog headlessly from the main window. Each test resets the data
 * folder, seeds cards through TestData and then calls Open, which must come after the seeding
 * because it builds the MainViewModel that lists them. The tests act through both the dialog's
 * controls and its AddCardViewModel, then check the result through DatabaseService and the main
 * view model's CurrentCard. The file picker is replaced by assigning OpenFileAsync, and the test
 * reaches the dialogs a window opens as the last entry of its OwnedWindows, answering them with
 * Ui.Answer.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;
using Microsoft.Data.Sqlite;
using Xunit;

namespace HeroscapeCardManager.Tests;

public class AddCardTests
{
    /// <summary>The main window, and the Add/Edit dialog its button opens.</summary>
    private static (MainView main, MainViewModel mainVm, AddCardView win, AddCardViewModel vm) Open(string button, string? select = null)
    {
        var mainVm = new MainViewModel();
        var main = new MainView { DataContext = mainVm };
        main.Show();
        if (select != null) mainVm.NavigateToCardByName(select);
        Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(main, button));
        var win = Assert.IsType<AddCardView>(main.OwnedWindows.Last());
        return (main, mainVm, win, (AddCardViewModel)win.DataContext!);
    }

    /// <summary>
    /// Writes a blank w×h PNG under a temp subfolder. The GUID prefix keeps every call's file
    /// distinct. Because name is appended as a suffix, Image("") gives a file with no extension.
    /// </summary>
    private static string Image(string name, int w = 40, int h = 60)
    {
        string path = Path.Combine(Path.GetTempPath(), "hcm-tests", Guid.NewGuid().ToString("N") + name);
        using var img = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(w, h);
        SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, path);
        return path;
    }

    /// <summary>
    /// Single throws when no card, or more than one card, has exactly this name, so each lookup
    /// also checks that the name is unique.
    /// </summary>
    private static CardData Card(string name) => DatabaseService.GetAllCards().Single(c => c.Name == name);

    [AvaloniaFact]
    public void Add_SavesStatsAbilitiesBondAndImageAndTheMainWindowSelectsIt()
    {
        // Drake Alexander is seeded before the dialog opens so that the bond search later has a
        // card to find.
        TestData.FreshDataFolder();
        TestData.AddCard("Drake Alexander");
        var (main, mainVm, win, vm) = Open("BtnAddCard");
        Assert.False(Ui.Button(win, "BtnScanFree").IsEnabled);                 // no image yet

        string image = Image(".png");
        // Every browse now returns this file without a native dialog.
        vm.OpenFileAsync = () => Task.FromResult<string?>(image);
        Ui.Click(Ui.Button(win, "Browse Image…"));
        Assert.True(vm.HasCardImage);
        Assert.True(Ui.Button(win, "BtnScanFree").IsEnabled);

        Ui.Click(Ui.Button(win, "BtnCropImage"));                               // a single click on the crop canvas keeps the whole image
        var crop = Assert.IsType<CropDialog>(win.OwnedWindows.Last());
        Dispatcher.UIThread.RunJobs();
        // MouseDown and MouseUp take window coordinates, so the point (100, 100) inside CropCanvas
        // is translated into the crop window first; .Value throws if the translation gives null.
        var spot = Avalonia.VisualExtensions.TranslatePoint(crop.FindControl<Canvas>("CropCanvas")!, new Avalonia.Point(100, 100), crop)!.Value;
        crop.MouseDown(spot, Avalonia.Input.MouseButton.Left);
        crop.MouseUp(spot, Avalonia.Input.MouseButton.Left);
        Ui.Answer(win, "BtnApply");
        // Identify reads only the image header; the unchanged 40×60 size shows that a click
        // without a drag applied no crop.
        var size = SixLabors.ImageSharp.Image.Identify(image);
        Assert.Equal((40, 60), (size.Width, size.Height));
        File.Move(image, image + ".gone");                                      // an image that can't be read is named, not dropped
        Ui.Click(Ui.Button(win, "BtnCropImage"));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("The image could not be edited:", Ui.Texts(win.OwnedWindows.Last()));
        Ui.Answer(win, "OK");
        // The file is put back so that Save can still copy the image.
        File.Move(image + ".gone", image);

        vm.Name = "Syvarris";
        vm.Allegiance = "Jandar";
        // The stat-input boxes are taken in visual order; setting Text goes through the bindings,
        // the same way as typing.
        var stats = win.GetVisualDescendants().OfType<TextBox>().Where(t => t.Classes.Contains("stat-input")).ToList();
        stats[0].Text = "100";                                                   // Cost
        stats[5].Text = "3";                                                     // Defence
        vm.RenegadePointsText = "90";
        Ui.Click(Ui.Button(win, "+ Add Ability"));
        Ui.Click(Ui.Button(win, "+ Add Ability"));
        (vm.Abilities[0].Name, vm.Abilities[1].Name) = ("Double Attack", "Deadly Shot");
        // The lowercase query still finds "Drake Alexander", so the search ignores case. RunJobs
        // lets the results update before BtnAddBond is clicked.
        vm.BondSearchText = "drake";
        Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(win, "BtnAddBond"));
        Assert.Equal(new[] { "Drake Alexander" }, vm.SelectedBonds);

        Ui.Click(Ui.Button(win, "Save Card"));
        // Save hides the dialog. RunJobs then lets the main window take the saved card as
        // CurrentCard.
        Assert.False(win.IsVisible);
        Dispatcher.UIThread.RunJobs();
        var card = mainVm.CurrentCard!;
        Assert.Equal(("Syvarris", 100, 3, 90), (card.Name, card.Cost, card.Defence, card.RenegadePoints));
        Assert.Equal(new[] { "Double Attack", "Deadly Shot" }, card.Abilities.Select(a => a.Name));
        Assert.Equal(new[] { "Drake Alexander" }, card.Bonded);
        // The image is copied into the image folder and named after the card, keeping the source's
        // .png extension.
        Assert.Equal(Path.Combine(DatabaseService.GetImageFolder(), "Syvarris.png"), card.ImagePath);
        Assert.True(File.Exists(card.ImagePath));
        // The bond was added only on Syvarris, yet Drake Alexander lists it too, so Save writes
        // bonds both ways.
        Assert.Equal(new[] { "Syvarris" }, Card("Drake Alexander").Bonded);
        Assert.Equal(1, DatabaseService.SessionAdditions);
        main.Close();
    }

    [AvaloniaFact]
    public void Edit_ChangesAStatAndAnAbility()
    {
        TestData.FreshDataFolder();
        // The returned id is checked after Save, so an edit that inserted a new row in place of
        // updating this one would fail.
        int id = TestData.AddCard("Agent Carr", life: 4);
        TestData.AddAbility(id, "Sword of Reckoning", "Roll 4 attack dice.");
        var (main, mainVm, win, vm) = Open("BtnEditCard", "Agent Carr");
        var boxes = win.GetVisualDescendants().OfType<TextBox>().ToList();
        // The text fields show the seeded card's values, so the form was loaded from the card
        // being edited.
        Assert.Contains(boxes, b => b.Text == "Unique Hero");                    // UnitType
        Assert.Contains(boxes, b => b.Text == "Soldier");                        // CardClass

        // The second stat box is Life; the seeded value is 4 and the assertion below expects 6.
        boxes.Where(t => t.Classes.Contains("stat-input")).ElementAt(1).Text = "6";
        vm.Abilities[0].Description = "Roll 5 attack dice.";
        Ui.Click(Ui.Button(win, "Save Card"));

        var card = mainVm.CurrentCard!;
        Assert.Equal((id, "Agent Carr", 6, "Roll 5 attack dice."), (card.Id, card.Name, card.Life, card.Abilities.Single().Description));
        // Only one card exists after the save, so the edit did not add a copy.
        Assert.Single(DatabaseService.GetAllCards());
        main.Close();
    }

    [AvaloniaFact]
    public void Delete_AfterConfirmRemovesTheCard()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Agent Carr");
        TestData.AddCard("Grimnak");
        var (main, mainVm, win, _) = Open("BtnEditCard", "Grimnak");
        var delete = Ui.Button(win, "Delete Card");
        Assert.True(delete.IsVisible);

        Ui.Click(delete);
        // Answering No must leave both cards in place.
        Ui.Answer(win, "No");
        Assert.Equal(2, DatabaseService.GetAllCards().Count);

        Ui.Click(delete);
        Ui.Answer(win, "Yes");
        Dispatcher.UIThread.RunJobs();
        Assert.False(win.IsVisible);
        Assert.Equal(new[] { "Agent Carr" }, DatabaseService.GetAllCards().Select(c => c.Name));
        // After the delete, the main window falls back to the remaining card.
        Assert.Equal("Agent Carr", mainVm.CurrentCard!.Name);
        main.Close();
    }

    [AvaloniaFact]
    public async Task Save_RefusesEmptyAndDuplicateNamesWithAMessage()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Agent Carr");
        var (main, _, win, vm) = Open("BtnAddCard");
        // One name is whitespace only and one differs from the existing card only in case; the
        // messages show that the first counts as empty and the second as a duplicate.
        foreach (var (name, message) in new[] { ("  ", "Please enter a card name."), ("agent CARR", "A card named 'agent CARR' already exists.") })
        {
            vm.Name = name;
            await StubHttp.Until(() => Ui.Button(win, "Save Card").IsEffectivelyEnabled);   // the last Save has finished
            Ui.Click(Ui.Button(win, "Save Card"));
            Assert.Contains(message, Ui.Texts(win.OwnedWindows.Last()));
            Ui.Answer(win, "OK");
            // After a refused save the dialog stays open with the typed name, ready to be
            // corrected.
            Assert.True(win.IsVisible);
        }
        Assert.Single(DatabaseService.GetAllCards());
        main.Close();
    }

    [AvaloniaFact]
    public void Save_NewSetAsksWhereToPlaceItAndStoresThePlacement()
    {
        TestData.FreshDataFolder();
        var (main, _, win, vm) = Open("BtnAddCard");
        vm.Name = "Kato";
        // No set named "Wave X" is seeded, so Save opens NewSetDialog before saving.
        vm.SetName = "Wave X";
        Ui.Click(Ui.Button(win, "Save Card"));

        var dialog = Assert.IsType<NewSetDialog>(win.OwnedWindows.Last());
        dialog.FindControl<TextBox>("TxtLabel")!.Text = "Wave 99";
        dialog.FindControl<ComboBox>("CmbPlaceAfter")!.SelectedIndex = 1;      // after Rise of the Valkyrie (0), before Wave 1 (1)
        Ui.Answer(win, "BtnSave");

        Assert.Equal("Wave X", Card("Kato").SetName);
        using var conn = DatabaseService.GetConnection();
        // The placement goes into set_metadata, the table that SetWaveData reads for sort orders
        // and wave labels.
        using var r = new SqliteCommand("SELECT sort_order, label FROM set_metadata WHERE set_name='Wave X'", conn).ExecuteReader();
        Assert.True(r.Read());
        Assert.Equal((0.5, "Wave 99"), (r.GetDouble(0), r.GetString(1)));
        main.Close();
    }

    [AvaloniaFact]
    public void Save_AddsAndRemovesBondsBothWaysIncludingConfirmedSuggestions()
    {
        TestData.FreshDataFolder();
        foreach (var n in new[] { "A", "B", "C", "D", "E" }) TestData.AddCard(n);
        // A starts with bonds to B and C, each stored both ways by AddBond.
        DatabaseService.AddBond("A", "B");
        DatabaseService.AddBond("A", "C");
        var (main, _, win, vm) = Open("BtnEditCard", "A");

        Ui.Click(Ui.Button(win, "BtnRemoveBond"));                               // the first row: B
        // D and E match seeded cards. Zed matches none, so it only appears as a text hint.
        vm.ApplyOcrResult(new OcrResult { Bonds = new() {
            new OcrBond { Kind = "named", CardName = "D", Raw = "Bonds with D" },
            new OcrBond { Kind = "named", CardName = "E", Raw = "Bonds with E" },
            new OcrBond { Kind = "named", CardName = "Zed", Raw = "Bonds with Zed" } } });
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Bonds with Zed", Ui.Texts(win));                           // unresolved hint
        // Unticking E declines that suggestion, while D stays confirmed.
        win.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content as string == "E").IsChecked = false;
        Ui.Click(Ui.Button(win, "Save Card"));

        // Expected outcome: B is removed from both sides, C is kept, D is added both ways and the
        // declined E gets no bond.
        Assert.Equal(new[] { "C", "D" }, Card("A").Bonded.Order());
        Assert.Empty(Card("B").Bonded);
        Assert.Equal(new[] { "A" }, Card("D").Bonded);
        Assert.Empty(Card("E").Bonded);
        main.Close();
    }

    [AvaloniaFact]
    public void Save_AsksBeforeAnImageWhoseFileNameClashesWithAnotherCards()
    {
        // The new card "Foo's" maps to the same image file name as "Foos": the apostrophe is
        // dropped, giving 'Foos.png', as the message below shows.
        TestData.FreshDataFolder();
        TestData.AddCard("Foos");
        string theirs = Path.Combine(DatabaseService.GetImageFolder(), "Foos.png");
        File.Copy(Image(".png", 10, 10), theirs);
        using (var conn = DatabaseService.GetConnection())
            new SqliteCommand($"UPDATE cards SET image_path='{theirs}'", conn).ExecuteNonQuery();
        var (main, _, win, vm) = Open("BtnAddCard");
        vm.OpenFileAsync = () => Task.FromResult<string?>(Image(""));             // no extension: stored as .png
        Ui.Click(Ui.Button(win, "Browse Image…"));
        vm.Name = "Foo's";

        Ui.Click(Ui.Button(win, "Save Card"));
        Assert.Contains("'Foos.png', the same file name as the image of 'Foos'", Ui.Texts(win.OwnedWindows.Last()));
        // Answering No cancels the save, so no second card is stored.
        Ui.Answer(win, "No");
        Assert.Single(DatabaseService.GetAllCards());

        Ui.Click(Ui.Button(win, "Save Card"));
        Ui.Answer(win, "Yes");
        // Answering Yes saves the new card with the same image path as Foos.
        Assert.Equal(theirs, Card("Foo's").ImagePath);
        main.Close();
    }
}
