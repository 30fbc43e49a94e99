/*
 * Shows the shared view model's current card in full: its name, its image file and its ability
 * list. The dialog is rebuilt from scratch whenever the card changes. Once loaded, it wires the
 * close, previous and next buttons; the latter two ask MainViewModel to move. It then subscribes
 * to PropertyChanged so that a CurrentCard change redraws the dialog. The subscription is removed
 * on close, so the view model stops calling into the closed window.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.Views;

public partial class CardDetailDialog : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Kept in a field so that OnClosed can detach the very delegate OnLoaded attached; a new
    /// lambda with the same body would not unsubscribe.
    /// </summary>
    private PropertyChangedEventHandler? _vmHandler;

    public CardDetailDialog(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        this.FindControl<Button>("BtnClose").Click += (_, _) => Close();
        // Navigation only changes the view model; the redraw arrives through the PropertyChanged
        // handler below.
        this.FindControl<Button>("BtnPrev").Click += (_, _) => { DebugLog.Log("Popup: Prev clicked"); _vm.GoToPrevCard(); };
        this.FindControl<Button>("BtnNext").Click += (_, _) => { DebugLog.Log("Popup: Next clicked"); _vm.GoToNextCard(); };

        _vmHandler = (_, args) =>
        {
            // Other property notifications are ignored, so only a card switch triggers a rebuild.
            if (args.PropertyName == nameof(MainViewModel.CurrentCard))
            {
                DebugLog.Log($"Popup: CurrentCard changed -> {_vm.CurrentCard?.Name}");
                RenderCard();
            }
        };
        _vm.PropertyChanged += _vmHandler;

        // Initial draw, because the handler only reacts to later changes.
        RenderCard();
    }

    private void RenderCard()
    {
        this.FindControl<TextBlock>("TitleText").Text = _vm.CurrentCard?.Name ?? "";

        // Image
        var img = this.FindControl<Image>("FullImage");
        var noImg = this.FindControl<TextBlock>("NoImageText");
        var path = _vm.CurrentCard?.ImagePath ?? "";
        // Cleared first so that a missing file or failed load never leaves the previous card's
        // picture showing.
        img.Source = null;

        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
        {
            try
            {
                using var stream = System.IO.File.OpenRead(path);
                img.Source = new Avalonia.Media.Imaging.Bitmap(stream);
                noImg.IsVisible = false;
            }
            catch
            {
                // Any exception from opening or decoding shows the placeholder instead of
                // propagating.
                noImg.IsVisible = true;
            }
        }
        else
        {
            noImg.IsVisible = true;
        }

        // Abilities
        var panel = this.FindControl<StackPanel>("AbilitiesPanel");
        // Removes the previous card's rows before adding the new ones.
        panel.Children.Clear();

        panel.Children.Add(new TextBlock
        {
            Text = "ABILITY TEXT",
            FontWeight = Avalonia.Media.FontWeight.Bold,
            FontSize = 12,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#888888")),
            Margin = new Avalonia.Thickness(0, 0, 0, 14),
        });

        // A null card or null list becomes empty, giving the header, "No abilities" and an early
        // return.
        var abilities = _vm.CurrentCard?.Abilities ?? [];
        if (abilities.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No abilities",
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#AAAAAA")),
                FontSize = 12,
            });
            return;
        }

        // Each ability adds three children: name, description and separator. For example, two
        // abilities give the header plus six children, with a separator after the last one.
        foreach (var ability in abilities)
        {
            panel.Children.Add(new TextBlock
            {
                Text = ability.Name,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                FontSize = 14,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A1A1A")),
                Margin = new Avalonia.Thickness(0, 0, 0, 4),
            });

            panel.Children.Add(new TextBlock
            {
                Text = ability.Description,
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                LineHeight = 18,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#333333")),
                Margin = new Avalonia.Thickness(0, 0, 0, 6),
            });

            panel.Children.Add(new Separator
            {
                Margin = new Avalonia.Thickness(0, 4, 0, 12),
                Opacity = 0.4,
            });
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Null only if the window closes before OnLoaded has run.
        if (_vmHandler != null)
            _vm.PropertyChanged -= _vmHandler;
        base.OnClosed(e);
    }
}
