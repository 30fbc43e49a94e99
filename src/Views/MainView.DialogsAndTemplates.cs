/*
 * Provides the window's modal dialogs and the code-built item templates, and routes clicks from
 * those templates to view-model commands. BuildBondRow and BuildBondSuggestion name their buttons
 * and bind each button's Tag to the row's data item, and OnItemButtonClick uses that Name to pick
 * an action and reads the Tag as its argument. Bond changes first await ShowConfirmDialog. Each
 * dialog is an owned modal window whose buttons set a captured result before closing, so the
 * awaited task returns that choice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using HeroscapeCardManager.Converters;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.ViewModels;
using ReactiveUI;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Json;
using HeroscapeCardManager;

namespace HeroscapeCardManager.Views;

public partial class MainView : Window
{
    /// <summary>
    /// One handler serves buttons from many template rows. It uses e.Source rather than sender,
    /// then matches on the button's Name, so these names must stay in step with the template
    /// builders.
    /// </summary>
    private async void OnItemButtonClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Button btn) return;

        // A Name that matches no case does nothing.
        switch (btn.Name)
        {
            case "BtnRemoveBond":
                // The Tag carries the bound item, so ToString() gives the bond name. A null Tag or
                // no current card skips the action.
                var bondName = btn.Tag?.ToString();
                if (bondName != null && Vm.CurrentCard != null)
                {
                    var confirmed = await ShowConfirmDialog($"Remove bond between {Vm.CurrentCard.Name} and {bondName}?", "Remove Bond");
                    if (confirmed)
                        Vm.RemoveBondCommand.Execute(bondName).Subscribe();
                }
                break;
            case "BtnBondSuggestion":
                var bondCard = btn.Tag?.ToString();
                if (bondCard != null && Vm.CurrentCard != null)
                {
                    var addConfirmed = await ShowConfirmDialog($"Add bond between {Vm.CurrentCard.Name} and {bondCard}?", "Add Bond");
                    if (addConfirmed)
                        Vm.AddBondCommand.Execute(bondCard).Subscribe();
                }
                break;
            case "BtnRemoveArmy":
                // Only an ArmyCardItem Tag is accepted, and removal runs without a confirmation,
                // unlike the bond cases.
                if (btn.Tag is ArmyCardItem item)
                    Vm.RemoveFromArmyCommand.Execute(item).Subscribe();
                break;
        }
    }

    /// <summary>
    /// Completes when the dialog closes, whether through OK or the window's own close control.
    /// </summary>
    private async Task ShowMessageDialog(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White
        };

        var okButton = new Button { Content = "OK", Padding = new Thickness(16, 6) };
        // Closing the dialog is what completes the ShowDialog task awaited below.
        okButton.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 540 },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { okButton }
                }
            }
        };

        // Owning the dialog by this window makes it modal and lets CenterOwner position it.
        await dialog.ShowDialog(this);
    }

    private async Task<bool> ShowConfirmDialog(string message, string title = "Confirm")
    {
        // Starts as false, so closing the dialog without pressing a button counts as No.
        var result = false;

        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 360,
            MaxWidth = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White
        };

        var yesButton = new Button { Content = "Yes", Padding = new Thickness(16, 6), Margin = new Thickness(0, 0, 8, 0) };
        var noButton = new Button { Content = "No", Padding = new Thickness(16, 6) };

        // The result is set before Close so it is already in place when the awaited ShowDialog
        // resumes.
        yesButton.Click += (_, _) => { result = true; dialog.Close(); };
        noButton.Click += (_, _) => { result = false; dialog.Close(); };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460 },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { yesButton, noButton }
                }
            }
        };

        await dialog.ShowDialog(this);
        // The result is read only after the dialog has closed, once a button handler or a plain
        // close has settled it.
        return result;
    }

    /// <summary>
    /// Cancel is listed first, so it is also default(CloseChoice).
    /// </summary>
    private enum CloseChoice { Cancel, SaveExit, Discard }

    private async Task<CloseChoice> ShowCloseDialog(string title, string message)
    {
        // Starts as Cancel, so dismissing the dialog without a button returns Cancel.
        var result = CloseChoice.Cancel;

        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 360,
            MaxWidth = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White
        };

        // The 8-pixel right margin spaces the buttons apart. The last button (Cancel) has no
        // margin.
        var saveExitButton = new Button { Content = "Save and Exit", Padding = new Thickness(16, 6), Margin = new Thickness(0, 0, 8, 0) };
        var discardButton = new Button { Content = "Discard Changes", Padding = new Thickness(16, 6), Margin = new Thickness(0, 0, 8, 0) };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(16, 6) };

        saveExitButton.Click += (_, _) => { result = CloseChoice.SaveExit; dialog.Close(); };
        discardButton.Click += (_, _) => { result = CloseChoice.Discard; dialog.Close(); };
        cancelButton.Click += (_, _) => { result = CloseChoice.Cancel; dialog.Close(); };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460 },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { saveExitButton, discardButton, cancelButton }
                }
            }
        };

        await dialog.ShowDialog(this);
        return result;
    }

    private static object BuildHeightFractionConverter()
    {
        // Each call returns a new converter instance, typed as object.
        return new HeightFractionConverter();
    }

    private static Control BuildBondRow()
    {
        // The first column takes the remaining width for the name. The 30-pixel second column
        // leaves room for the 26-pixel remove button.
        var grid = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(30, GridUnitType.Pixel))
            }
        };

        var nameText = new TextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12
        };
        Grid.SetColumn(nameText, 0);
        // A "." path binds to the whole data context, so the row's item itself is shown as text.
        nameText.Bind(TextBlock.TextProperty, new Binding("."));
        grid.Children.Add(nameText);

        var removeButton = new Button
        {
            Content = "✕",
            Width = 26,
            Height = 26,
            Name = "BtnRemoveBond"
        };
        Grid.SetColumn(removeButton, 1);
        // The Tag gets the same item as the text, which the click handler turns back into the bond
        // name.
        removeButton.Bind(TagProperty, new Binding("."));
        // Gives styles a hook through the "btn-remove" class.
        removeButton.Classes.Add("btn-remove");
        grid.Children.Add(removeButton);

        return grid;
    }

    private static Control BuildBondSuggestion()
    {
        // This Name routes clicks to the add-bond confirmation in OnItemButtonClick.
        var button = new Button { Name = "BtnBondSuggestion" };
        button.Bind(ContentControl.ContentProperty, new Binding("."));
        // Content and Tag both bind to the item, so the text the user sees is also the name that
        // gets passed on.
        button.Bind(TagProperty, new Binding("."));
        // Gives styles a hook through the "bond-suggestion" class.
        button.Classes.Add("bond-suggestion");
        return button;
    }
}
