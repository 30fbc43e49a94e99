/*
 * Builds one editable ability row in code: a bordered box holding a two-column grid, with name and
 * description text boxes stacked on the left and a remove button on the right. No data context is
 * set here, so the Name, Description and RemoveCommand bindings resolve against whatever data
 * context the returned control receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace HeroscapeCardManager.Views;

public partial class AddCardView : Window
{
    private static Control BuildAbilityItem()
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0xFFFAFAFA)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFEEEEEE)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 0)
        };

        var grid = new Grid();
        // The star column takes all width left over after the auto-sized button column, so the
        // text boxes stretch while the button keeps its natural size.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
        border.Child = grid;

        var fields = new StackPanel { Spacing = 4 };
        Grid.SetColumn(fields, 0);
        grid.Children.Add(fields);

        var nameBox = new TextBox
        {
            PlaceholderText = "Ability name",
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 36,
            MaxHeight = 400,
            VerticalAlignment = VerticalAlignment.Top,
            FontSize = 13,
            Padding = new Thickness(4, 2, 4, 2)
        };
        // TwoWay pushes each edit back to the bound Name property.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        fields.Children.Add(nameBox);

        var descriptionBox = new TextBox
        {
            PlaceholderText = "Ability description",
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MinHeight = 60,
            VerticalAlignment = VerticalAlignment.Top,
            FontSize = 13,
            Padding = new Thickness(4)
        };
        descriptionBox.Bind(TextBox.TextProperty, new Binding("Description") { Mode = BindingMode.TwoWay });
        // Disabling both scroll bars keeps the box from scrolling internally, so the wrapped
        // description grows the box's height instead.
        ScrollViewer.SetVerticalScrollBarVisibility(descriptionBox, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(descriptionBox, ScrollBarVisibility.Disabled);
        fields.Children.Add(descriptionBox);

        var removeButton = new Button
        {
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(removeButton, 1);
        removeButton.Classes.Add("remove-btn");
        // The button has no click handler; removal happens only through the bound RemoveCommand.
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        grid.Children.Add(removeButton);

        // The border is the outermost element, so the caller gets the whole row.
        return border;
    }
}
