/*
 * Builds the visual pieces for an army card item in code rather than markup: a compact list row
 * and a longer content block. Both use bindings with no source, so every value comes from the
 * DataContext in effect where the control is placed, which must expose Name and DisplayCost. The
 * row's remove button carries that same DataContext in its Tag and is registered in the caller's
 * name scope.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.Views;

public partial class MainView : Window
{
    // ── Army row ──────────────────────────────────────────────────────────────
    private Border BuildArmyRow(ArmyCardItem? army, INameScope scope)
    {
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        // Column 0 is the star column, so the name takes whatever width the points and button
        // leave.
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var points = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#FF666666")),
            Margin = new Thickness(6, 0, 6, 0)
        };
        Grid.SetColumn(points, 1);
        // With a DisplayCost of 40 this shows "40 pts".
        points.Bind(TextBlock.TextProperty, new Binding("DisplayCost") { StringFormat = "{0} pts" });

        var remove = new Button
        {
            Content = "✕",
            Width = 26,
            Height = 26,
            Name = "BtnRemoveArmy"
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("btn-remove");
        // A path-less binding puts the whole DataContext item into Tag, so a click handler can
        // read the army from the button.
        remove.Bind(Control.TagProperty, new Binding());
        // The name is fixed, so each row needs its own scope for the button to be found by name
        // inside it.
        scope.Register("BtnRemoveArmy", remove);

        var row = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,30"),
                Children = { name, points, remove }
            }
        };
        row.Classes.Add("army-row");
        return row;
    }

    // ── Build army content ────────────────────────────────────────────────────

    private StackPanel BuildArmyContent(ArmyCardItem army, INameScope scope)
    {
        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#FF1A1A1A"))
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var details = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#FF333333")),
            Margin = new Thickness(0, 4, 0, 0),
            LineHeight = 18
        };
        // Unlike the row, no StringFormat is applied, so the cost appears without the "pts"
        // suffix.
        details.Bind(TextBlock.TextProperty, new Binding("DisplayCost"));

        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                title,
                details,
                new Separator { Margin = new Thickness(0, 10, 0, 0), Opacity = 0.4 }
            }
        };
    }
}
