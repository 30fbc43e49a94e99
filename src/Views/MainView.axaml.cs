/*
 * Code-behind for the main card-browsing window. It wires toolbar buttons, item templates,
 * arrow-key navigation and the card image double-click to the MainViewModel held in DataContext,
 * and opens dialogs and companion windows from them. The collection, auto-build and AI-assist
 * windows are kept to one instance each through fields that their Closed events reset, and all
 * three are closed when this window closes. Closing takes two passes when the database session has
 * pending changes. The first close is cancelled and the user picks save, discard or cancel; a
 * confirmed choice sets a flag and calls Close again, and that second pass disposes the view
 * model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using System;
using System.Reactive;

namespace HeroscapeCardManager.Views;

public partial class MainView : Window
{
    /// <summary>
    /// Set only after the user picks save or discard, so the re-entrant Close call skips the
    /// prompt.
    /// </summary>
    private bool _confirmedClose;
    /// <summary>
    /// Null means no collection window is open; the window's Closed handler sets it back to null.
    /// </summary>
    private CollectionView? _collectionWin;
    private AutoBuildView? _autoBuildWin;
    private AiAssistWindow? _aiAssistWin;

    public MainView()
    {
        InitializeComponent();
        // Templates are assigned after InitializeComponent because the named controls exist only
        // then; both bond templates ignore their data item and build the same row each time.
        this.FindControl<ItemsControl>("BondList")!.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildBondRow());
        this.FindControl<ItemsControl>("BondSuggestionList")!.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildBondSuggestion());
        // The army template passes the item and its scope through to BuildArmyRow.
        this.FindControl<ItemsControl>("ArmyList")!.ItemTemplate = new FuncDataTemplate<ArmyCardItem>((item, scope) => BuildArmyRow(item, scope));
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Runs after base.OnOpened so the window is open and the screen it sits on can be
        // resolved.
        FitToScreen();
    }

    /// <summary>Clamp the window's width and height to the available working
    /// area of the screen the window will land on. If we had to shrink, we
    /// also re-center it so the title bar isn't pushed off the top edge.</summary>
    private void FitToScreen()
    {
        try
        {
            // Falls back to the primary screen; if neither can be found, the size is left
            // unchanged.
            var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
            if (screen is null) return;
            // Working area is in *physical* pixels; Width/Height are in *device-
            // independent* units. Convert.
            double scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
            // Example: a 2560×1400 working area at scaling 2.0 gives 1280×700 available units.
            double availW = screen.WorkingArea.Width  / scale;
            double availH = screen.WorkingArea.Height / scale;
            const double pad = 16;
            // With a 16-unit pad, a 1400×900 window in that area becomes 1264×684.
            double w = Math.Min(Width,  availW - pad);
            double h = Math.Min(Height, availH - pad);
            // MinWidth and MinHeight win over the screen limit, so on a very small screen the
            // window can still exceed the working area.
            w = Math.Max(w, MinWidth);
            h = Math.Max(h, MinHeight);
            // Also false when the min clamp pushed the size back up to or past the original, so no
            // re-centering happens in that case.
            bool shrank = w < Width || h < Height;

            Width  = w;
            Height = h;

            if (shrank)
            {
                // Center within the working area so the titlebar is visible.
                var wa = screen.WorkingArea;
                // Converts back to physical pixels for Position. In the example, 2528×1368 centers
                // at wa.X+16, wa.Y+16; Math.Max(0) pins an oversized window to the working area's
                // top-left corner.
                int winW = (int)(w * scale);
                int winH = (int)(h * scale);
                int x = wa.X + Math.Max(0, (wa.Width  - winW) / 2);
                int y = wa.Y + Math.Max(0, (wa.Height - winH) / 2);
                Position = new PixelPoint(x, y);
            }
        }
        catch (Exception ex)
        {
            // Best-effort — never let screen-fit logic interfere with startup.
            DebugLog.Log($"FitToScreen failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws if DataContext is null or holds another type, so every handler assumes the main view
    /// model was assigned before it runs.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext!;

    private void CloseChildWindows()
    {
        // Each Close is guarded on its own so one failure does not keep the other windows open.
        // The fields are cleared afterward either way.
        try { _collectionWin?.Close(); } catch { }
        try { _autoBuildWin?.Close(); } catch { }
        try { _aiAssistWin?.Close(); } catch { }
        _collectionWin  = null;
        _autoBuildWin   = null;
        _aiAssistWin    = null;
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // Second pass, reached through Close() after a save or discard choice: the session is
        // already settled, so only cleanup remains.
        if (_confirmedClose)
        {
            CloseChildWindows();
            Vm.Dispose();
            base.OnClosing(e);
            return;
        }

        // With nothing pending, the session is still discarded before the window closes.
        if (!DatabaseService.HasSessionChanges)
        {
            CloseChildWindows();
            DatabaseService.DiscardSession();
            Vm.Dispose();
            base.OnClosing(e);
            return;
        }

        // There are unsaved changes; prompt the user with a 3-way choice.
        e.Cancel = true;

        // These counts only build the prompt text; committing or discarding is left to
        // DatabaseService.
        int additions = DatabaseService.SessionAdditions;
        int edits     = DatabaseService.SessionEdits;
        int deletions = DatabaseService.SessionDeletions;

        // Zero counts are left out and singulars lose the "s", so additions=1, edits=3,
        // deletions=0 gives "1 addition, 3 edits".
        var parts = new System.Collections.Generic.List<string>();
        if (additions > 0) parts.Add($"{additions} addition{(additions == 1 ? "" : "s")}");
        if (edits     > 0) parts.Add($"{edits} edit{(edits == 1 ? "" : "s")}");
        if (deletions > 0) parts.Add($"{deletions} deletion{(deletions == 1 ? "" : "s")}");
        string changeSummary = string.Join(", ", parts);

        string message = $"You have unsaved changes:\n\n{changeSummary}\n\nWhat would you like to do?";

        // The close was cancelled synchronously above, before this await, so the window stays open
        // while the dialog runs.
        CloseChoice result = await ShowCloseDialog("Unsaved Changes", message);

        if (result == CloseChoice.SaveExit)
        {
            DatabaseService.CommitSession();
            _confirmedClose = true;
            // Re-enters OnClosing, which now takes the _confirmedClose path.
            Close();
        }
        else if (result == CloseChoice.Discard)
        {
            DatabaseService.DiscardSession();
            _confirmedClose = true;
            Close();
        }
        // Cancel — do nothing, window stays open
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Toolbar buttons: direct Button.Click handlers.
        this.FindControl<Button>("BtnAddCard")!.Click      += BtnAddCard_Click;
        // Handlers are attached here rather than in the constructor.
        this.FindControl<Button>("BtnEditCard")!.Click     += BtnEditCard_Click;
        this.FindControl<Button>("BtnArmy")!.Click         += BtnArmy_Click;
        this.FindControl<Button>("BtnAutoBuild")!.Click    += BtnAutoBuild_Click;
        this.FindControl<Button>("BtnCollection")!.Click   += BtnCollection_Click;
        this.FindControl<Button>("BtnAiAssist")!.Click     += BtnAiAssist_Click;
        this.FindControl<Button>("BtnDonate")!.Click         += BtnDonate_Click;
        this.FindControl<Button>("BtnCheckUpdates")!.Click  += BtnCheckUpdates_Click;
        this.FindControl<Button>("BtnHelp")!.Click          += BtnHelp_Click;
        this.FindControl<Button>("BtnAdvancedBond")!.Click  += BtnAdvancedBond_Click;

        // Card image double-click → open detail dialog
        var cardImageBorder = this.FindControl<Border>("CardImageBorder")!;
        // Double-clicks are filtered inside the handler through ClickCount.
        cardImageBorder.PointerPressed += CardImage_PointerPressed;

        // Wire modal error dialog
        Vm.ShowArmyError = msg => ShowMessageDialog("Cannot Add to Army", msg);
        // Reloads the collection window, if one is open, whenever the return-to-database command
        // fires.
        Vm.ReturnToMyDatabaseCommand.Subscribe(_ => _collectionWin?.ReloadCards());

        // Bond ✕, bond suggestion and army ✕ buttons inside the item templates.
        AddHandler(Button.ClickEvent, OnItemButtonClick, RoutingStrategies.Bubble);

        // Global keyboard navigation: ← / → step through the cards. Uses the
        // tunnel-on-this-view so it catches the event regardless of focus.
        AddHandler(KeyDownEvent, OnMainViewKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Global keyboard navigation: ← goes to the previous card in the
    /// current selection, → goes to the next. Bound via the MainView
    /// tunnel handler so it fires regardless of which child (if any) has
    /// focus. Suppressed while a TextBox / AutoCompleteBox (or a control
    /// inside one) has focus so arrow keys in a text field don't step cards.
    /// </summary>
    private void OnMainViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Arrow keys are left to text input when the focused element is a TextBox or
        // AutoCompleteBox, or sits inside one.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focused is TextBox or AutoCompleteBox) return;
        if (focused is Control ctrl &&
            (ctrl.FindAncestorOfType<TextBox>() is not null ||
             ctrl.FindAncestorOfType<AutoCompleteBox>() is not null)) return;

        if (e.Key == Key.Left)
        {
            // The returned observable is subscribed so the command actually executes; Handled
            // stops the key from also moving focus or scrolling.
            Vm.PrevCardCommand.Execute(Unit.Default).Subscribe();
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            Vm.NextCardCommand.Execute(Unit.Default).Subscribe();
            e.Handled = true;
        }
    }

    // -----------------------------------------------------------------------
    // Toolbar handlers
    // -----------------------------------------------------------------------
    private async void BtnAddCard_Click(object? sender, RoutedEventArgs e)
    {
        // A null card puts the dialog in add mode; the one in BtnEditCard_Click starts from the
        // current card.
        var vm = new AddCardViewModel(null);
        var win = new AddCardView { DataContext = vm };
        await win.ShowDialog(this);
        // After the modal dialog closes, the card list is reloaded and the last saved name
        // selected, and the collection window is refreshed to match.
        Vm.LoadAllCardsAndSelect(vm.LastSavedName);
        _collectionWin?.ReloadCards();
    }

    private async void BtnEditCard_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm.CurrentCard is null) return;
        var vm = new AddCardViewModel(Vm.CurrentCard);
        var win = new AddCardView { DataContext = vm };
        await win.ShowDialog(this);
        Vm.LoadAllCardsAndSelect(vm.LastSavedName);
        _collectionWin?.ReloadCards();
    }

    private void BtnArmy_Click(object? sender, RoutedEventArgs e)
    {
        // The army window is not tracked, so each click opens a new one built from the current
        // army and points limit.
        var vm = new ArmyViewModel(Vm.ArmyCards, Vm.PointsLimit);
        var win = new ArmyView { DataContext = vm };
        win.Show(this);
    }

    private void BtnAutoBuild_Click(object? sender, RoutedEventArgs e)
    {
        // Only one auto-build window at a time; a second click brings the open one forward.
        if (_autoBuildWin is not null) { _autoBuildWin.Activate(); return; }

        var vm = new AutoBuildViewModel();
        var win = new AutoBuildView { DataContext = vm };
        _autoBuildWin = win;
        win.Closed += (_, _) => { _autoBuildWin = null; };
        win.Show(this);
    }

    private void BtnCollection_Click(object? sender, RoutedEventArgs e)
    {
        if (_collectionWin is not null) { _collectionWin.Activate(); return; }

        var vm  = new CollectionViewModel();
        var win = new CollectionView { DataContext = vm };
        _collectionWin = win;

        // Lets the collection window jump the main view to a card by name and bring this window to
        // the front.
        win.NavigateToCard = name =>
        {
            Vm.NavigateToCardByName(name);
            Activate(); // bring main window forward
        };

        // Both the external-change event and the data-changed callback refresh the main view the
        // same way.
        vm.OnExternalDatabaseChanged += () => Vm.NotifyDatabaseChanged();
        vm.OnDataChanged = () => Vm.NotifyDatabaseChanged();

        win.Closed += (_, _) =>
        {
            _collectionWin = null;
            // The main view is refreshed once more on close, in case changes were made in the
            // collection window.
            Vm.NotifyDatabaseChanged();
        };
        // Shown without an owner, unlike the auto-build window; CloseChildWindows still closes it
        // when the main window closes.
        win.Show();
    }

    private void BtnAiAssist_Click(object? sender, RoutedEventArgs e)
    {
        if (_aiAssistWin is not null) { _aiAssistWin.Activate(); return; }

        var win = new AiAssistWindow();
        _aiAssistWin = win;
        win.Closed += (_, _) => { _aiAssistWin = null; };
        win.Show();
    }

    private async void BtnDonate_Click(object? sender, RoutedEventArgs e)
    {
        // If no launcher is available, the click does nothing.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is not null)
        {
            await launcher.LaunchUriAsync(new Uri("https://paypal.me/exampledonations"));
        }
    }

    private async void BtnCheckUpdates_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new UpdateDialog();
        // Modal; the handler waits until the update dialog is closed.
        await dialog.ShowDialog(this);
    }

    private async void BtnHelp_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new HelpDialog();
        await dialog.ShowDialog(this);
    }

    private void BtnAdvancedBond_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void CardImage_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a double-click opens the detail dialog, and only when a card is selected.
        if (e.ClickCount != 2) return;
        if (Vm.CurrentCard is null) return;
        // Non-modal and untracked, so several detail dialogs can be open at once.
        var dialog = new CardDetailDialog(Vm);
        dialog.Show(this);
    }

    // -----------------------------------------------------------------------
    // Custom dialog helpers
    // -----------------------------------------------------------------------
    private async System.Threading.Tasks.Task ShowMessageAsync(string message, string title)
    {
        // Builds a fixed-size message box in code; the returned task completes when the OK button
        // closes it.
        var dialog = new Window
        {
            Title                 = title,
            Width                 = 360,
            Height                = 140,
            CanResize             = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var okBtn = new Button { Content = "OK", MinWidth = 80, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        okBtn.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin   = new Avalonia.Thickness(16),
            Spacing  = 12,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                okBtn
            }
        };

        // Modal to this window, centered on it through CenterOwner.
        await dialog.ShowDialog(this);
    }
}
