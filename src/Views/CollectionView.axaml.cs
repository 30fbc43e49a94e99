/*
 * Code-behind for the card collection window. Once the window has loaded, it hands the view model
 * callbacks that open confirmation, message, import-choice and file-picker dialogs, all built in
 * code. The grouping and filter buttons write their mode both to a local field and to the view
 * model, then restyle the buttons from the local field. Tunnelling handlers clear keyboard focus
 * when Enter is pressed in a text box or when a click lands outside a focused AutoCompleteBox.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Models;
using System;
using System.Threading.Tasks;

namespace HeroscapeCardManager.Views;

public partial class CollectionView : Window
{
    /// <summary>
    /// Every use assumes DataContext already holds a CollectionViewModel. Any other type throws
    /// InvalidCastException, and null fails at the first member access.
    /// </summary>
    private CollectionViewModel Vm => (CollectionViewModel)DataContext!;

    /// <summary>
    /// Receives the card name when a card name is double-clicked. If no handler is assigned, the
    /// double-click does nothing.
    /// </summary>
    public Action<string>? NavigateToCard { get; set; }

    /// <summary>
    /// Local copies of the current modes, read only to decide which button gets the "filter-active"
    /// class.
    /// </summary>
    private string _groupMode = "az";
    private string _filterMode = "all";

    public CollectionView()
    {
        InitializeComponent();
    }

    public void ReloadCards()
    {
        // Any exception from LoadCards is swallowed, so a failed reload returns normally and
        // nothing is shown to the user.
        try { Vm.LoadCards(); } catch { }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The view model gets these callbacks only here, so none of them are set before the window
        // has loaded.
        Vm.ConfirmAsync    = ShowConfirmAsync;
        Vm.ShowMessage     = ShowMessageAsync;
        Vm.SaveFileAsync   = ShowSaveFileAsync;
        Vm.OpenFileAsync   = ShowOpenFileAsync;
        Vm.ImportChoiceAsync = ShowImportChoiceAsync;

        var btnBack = this.FindControl<Button>("BtnBack");
        if (btnBack != null) btnBack.Click += (_, _) => Close();

        // Tunnel routing lets the window see key and pointer events before the target control
        // does. A handled Enter therefore never reaches the TextBox itself.
        this.AddHandler(InputElement.KeyDownEvent, OnTextBoxEnter, RoutingStrategies.Tunnel, handledEventsToo: false);
        this.AddHandler(InputElement.PointerPressedEvent, OnGlobalPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnTextBoxEnter(object? sender, KeyEventArgs e)
    {
        // Only Return is acted on, and only when the event came from a TextBox. Clearing focus
        // makes Enter end editing instead of reaching the box.
        if (e.Key != Avalonia.Input.Key.Return) return;
        if (e.Source is TextBox)
        {
            TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
            e.Handled = true;
        }
    }

    private void OnGlobalPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // Continues only when the focused element is an AutoCompleteBox or sits inside one, such
        // as its inner text box.
        if (focused is not AutoCompleteBox && (focused is not Control c ||
            c.FindAncestorOfType<AutoCompleteBox>() == null))
            return;

        // Clicks inside an AutoCompleteBox keep focus, so only clicks outside it dismiss editing.
        if (e.Source is Control src && src.FindAncestorOfType<AutoCompleteBox>() != null)
            return;

        TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
    }

    private void CardName_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // ClickCount of 2 means a double-click. Single clicks, and senders that are not a
        // TextBlock bound to a CollectionCardItem, are ignored.
        if (e.ClickCount == 2)
        {
            if (sender is TextBlock tb && tb.DataContext is CollectionCardItem item)
                NavigateToCard?.Invoke(item.Name);
        }
    }

    private void BtnGroupAZ_Click(object? sender, RoutedEventArgs e) => SetGroup("az");
    private void BtnGroupSet_Click(object? sender, RoutedEventArgs e) => SetGroup("set");
    private void BtnGroupAlleg_Click(object? sender, RoutedEventArgs e) => SetGroup("allegiance");
    private void BtnGroupCustom_Click(object? sender, RoutedEventArgs e) => SetGroup("custom");
    private void BtnGroupWishlist_Click(object? sender, RoutedEventArgs e) => SetGroup("wishlist");

    private void BtnFilterAll_Click(object? sender, RoutedEventArgs e) => SetFilter("all");
    private void BtnFilterOwned_Click(object? sender, RoutedEventArgs e) => SetFilter("owned");
    private void BtnFilterMissing_Click(object? sender, RoutedEventArgs e) => SetFilter("missing");

    private void SetGroup(string mode)
    {
        // Writes each grouping change to the console.
        System.Console.WriteLine("GroupMode set to: " + mode);
        _groupMode = mode;
        Vm.GroupMode = mode;
        RefreshGroupButtons();
    }

    private void SetFilter(string mode)
    {
        _filterMode = mode;
        Vm.FilterMode = mode;
        RefreshFilterButtons();
    }

    private void RefreshGroupButtons()
    {
        // Exactly one button shows as active when _groupMode is one of the five known strings. For
        // any other value, all five show as inactive.
        SetActive(BtnGroupAZ,       _groupMode == "az");
        SetActive(BtnGroupSet,      _groupMode == "set");
        SetActive(BtnGroupAlleg,    _groupMode == "allegiance");
        SetActive(BtnGroupCustom,   _groupMode == "custom");
        SetActive(BtnGroupWishlist, _groupMode == "wishlist");
    }

    private void RefreshFilterButtons()
    {
        SetActive(BtnFilterAll,     _filterMode == "all");
        SetActive(BtnFilterOwned,   _filterMode == "owned");
        SetActive(BtnFilterMissing, _filterMode == "missing");
    }

    private static void SetActive(Button? btn, bool active)
    {
        if (btn == null) return;
        // Removing both classes before adding one keeps exactly one of the pair on a button. A
        // null button is skipped.
        btn.Classes.Remove("filter-active");
        btn.Classes.Remove("filter-inactive");
        btn.Classes.Add(active ? "filter-active" : "filter-inactive");
    }

    // ── Import confirmation dialog ────────────────────────────────────────
    private async Task<string> ShowImportChoiceAsync(string message, string title)
    {
        // Starts as "cancel" so that closing the dialog from its frame, without pressing a button,
        // also returns "cancel". Otherwise the result is "view", "merge" or "replace".
        var result = "cancel";
        var dlg    = new Window
        {
            Title = title,
            MinWidth = 380, MaxWidth = 600,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Avalonia.Media.Brushes.White
        };
        var padding = new Avalonia.Thickness(16, 6);

        var btnView    = new Button { Content = "View",    Padding = padding };
        var btnMerge   = new Button { Content = "Merge",   Padding = padding };
        var btnReplace = new Button { Content = "Replace", Padding = padding };
        var btnCancel  = new Button { Content = "Cancel",  Padding = padding };

        btnView.Click    += (_, _) => { result = "view";    dlg.Close(); };
        btnMerge.Click   += (_, _) => { result = "merge";   dlg.Close(); };
        btnReplace.Click += (_, _) => { result = "replace"; dlg.Close(); };
        btnCancel.Click  += (_, _) => { result = "cancel";  dlg.Close(); };

        var btns = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8
        };
        btns.Children.Add(btnView);
        btns.Children.Add(btnMerge);
        btns.Children.Add(btnReplace);
        btns.Children.Add(btnCancel);

        dlg.Content = new StackPanel
        {
            Margin   = new Avalonia.Thickness(24),
            Spacing  = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13, MaxWidth = 552 },
                btns
            }
        };
        // ShowDialog blocks this window until dlg closes. The lambdas set result before closing,
        // so the value is final when the await returns.
        await dlg.ShowDialog(this);
        return result;
    }

    // ── Confirm dialog ────────────────────────────────────────────────────
    private async Task<bool> ShowConfirmAsync(string message, string title)
    {
        var dlg    = MakeDialog(title, 460, 190);
        // Closing from the frame leaves result false, the same as pressing No.
        var result = false;

        var btnYes = new Button { Content = "Yes", Width = 80, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        var btnNo  = new Button { Content = "No",  Width = 80 };
        btnYes.Click += (_, _) => { result = true;  dlg.Close(); };
        btnNo.Click  += (_, _) => { result = false; dlg.Close(); };

        dlg.Content = DialogContent(message, btnYes, btnNo);
        await dlg.ShowDialog(this);
        return result;
    }

    // ── Message dialog ────────────────────────────────────────────────────
    private async Task ShowMessageAsync(string message, string title)
    {
        var dlg   = MakeDialog(title, 440, 190);
        var btnOk = new Button { Content = "OK", Width = 80 };
        btnOk.Click += (_, _) => dlg.Close();

        dlg.Content = DialogContent(message, btnOk);
        await dlg.ShowDialog(this);
    }

    // ── File dialogs using IStorageProvider ───────────────────────────────
    private async Task<string?> ShowSaveFileAsync(string title, string filter, string defaultName)
    {
        var top = TopLevel.GetTopLevel(this)!;
        // filter like "SQLite|*.db" → name + patterns
        var (name, patterns) = ParseFilter(filter);
        // DefaultExtension comes from the first pattern with leading '*' and '.' trimmed. For
        // example, "*.db" gives "db", while "*.*" is trimmed entirely to "".
        var ext = patterns.Length > 0 ? patterns[0].TrimStart('*', '.') : "";

        var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title                    = title,
            SuggestedFileName        = defaultName,
            DefaultExtension         = ext,
            FileTypeChoices          = [new Avalonia.Platform.Storage.FilePickerFileType(name) { Patterns = patterns }]
        });
        // Returns null when the picker is cancelled or when the chosen file has no local path.
        return file?.TryGetLocalPath();
    }

    private async Task<string?> ShowOpenFileAsync(string title, string filter)
    {
        var top      = TopLevel.GetTopLevel(this)!;
        var (name, patterns) = ParseFilter(filter);
        var files    = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title                      = title,
            AllowMultiple              = false,
            FileTypeFilter             = [new Avalonia.Platform.Storage.FilePickerFileType(name) { Patterns = patterns }]
        });
        // AllowMultiple is false, so only the first entry matters. An empty list (cancel) gives
        // null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private static (string name, string[] patterns) ParseFilter(string filter)
    {
        // filter format: "Excel Files|*.xlsx" or "SQLite Database|*.db|All Files|*.*"
        var parts = filter.Split('|');
        // Only the first name/pattern pair is used. "SQLite Database|*.db|All Files|*.*" gives
        // ("SQLite Database", ["*.db"]), and "Images|*.png;*.jpg" gives two patterns. A string
        // with no '|' becomes the name, with pattern "*.*".
        return parts.Length >= 2 ? (parts[0], parts[1].Split(';')) : (filter, ["*.*"]);
    }

    // ── Dialog helpers ────────────────────────────────────────────────────
    private static Window MakeDialog(string title, int w, int h) => new()
    {
        Title = title,
        Width = w, MinHeight = h, SizeToContent = SizeToContent.Height, // long messages (paths) grow the dialog
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        CanResize = false,
        Background = Avalonia.Media.Brushes.White
    };

    private static StackPanel DialogContent(string message, params Button[] buttons)
    {
        // Buttons are right-aligned in argument order with no panel spacing. In the confirm
        // dialog, the Yes button's right margin provides the gap.
        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        foreach (var b in buttons) btns.Children.Add(b);
        return new StackPanel
        {
            Margin   = new Avalonia.Thickness(24),
            Spacing  = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 },
                btns
            }
        };
    }
}
