/*
 * Builds the bond section of AddCardView in code: a bordered stack of rows that show or hide
 * through bindings. No binding names an explicit source, so GroupLabel, Candidates, Unresolved and
 * RawPhrase are read from whatever DataContext the returned control inherits. BuildBondPanel lays
 * out the header rows and a list, and BuildBondCandidateItem builds one checkbox for each
 * BondCandidate in that list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;

namespace HeroscapeCardManager.Views;

public partial class AddCardView : Window
{
    /// <summary>
    /// Immutable brushes are created once, so every panel built here shares the same instances.
    /// </summary>
    private static readonly IBrush BondPanelBackground = new ImmutableSolidColorBrush(0xFFF5F9FF);
    private static readonly IBrush BondPanelBorder = new ImmutableSolidColorBrush(0xFFCCE5FF);
    private static readonly IBrush BondAccentBrush = new ImmutableSolidColorBrush(0xFF1565C0);
    private static readonly IBrush BondHintBrush = new ImmutableSolidColorBrush(0xFF999999);

    private static Control BuildBondPanel()
    {
        var border = new Border
        {
            Background = BondPanelBackground,
            BorderBrush = BondPanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 0)
        };

        // All rows stack inside this single child, and the border is what the method returns.
        var root = new StackPanel { Spacing = 4 };
        border.Child = root;

        // Bond name with the number of matching cards
        var matchedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Visibility is bound to the candidate count. The unmatchedName line below covers the
        // zero-count case.
        matchedRow.Bind(Visual.IsVisibleProperty, new Binding("Candidates.Count"));
        root.Children.Add(matchedRow);

        var matchedName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            Foreground = BondAccentBrush
        };
        matchedName.Bind(TextBlock.TextProperty, new Binding("GroupLabel"));
        matchedRow.Children.Add(matchedName);

        matchedRow.Children.Add(new TextBlock
        {
            Text = "—",
            Foreground = BondAccentBrush,
            FontSize = 11
        });

        var matchedCount = new TextBlock
        {
            FontSize = 11,
            Foreground = BondAccentBrush
        };
        // Shows the count as text, so three candidates read as GroupLabel — 3 cards, spaced by the
        // row's Spacing.
        matchedCount.Bind(TextBlock.TextProperty, new Binding("Candidates.Count"));
        matchedRow.Children.Add(matchedCount);

        matchedRow.Children.Add(new TextBlock
        {
            Text = "cards",
            FontSize = 11,
            Foreground = BondAccentBrush
        });

        // Bond name alone when there are no matching cards
        var unmatchedName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            Foreground = BondAccentBrush
        };
        // The ! prefix negates the count. A Candidates.Count of 0 becomes true, so this name shows
        // only when no cards matched.
        unmatchedName.Bind(Visual.IsVisibleProperty, new Binding("!Candidates.Count"));
        unmatchedName.Bind(TextBlock.TextProperty, new Binding("GroupLabel"));
        root.Children.Add(unmatchedName);

        // Hint for a bond that could not be resolved
        var hintRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Shown when Unresolved is true. Together with the fixed texts around RawPhrase, it reads
        // as Detected possible bond: 'phrase' — add manually if needed.
        hintRow.Bind(Visual.IsVisibleProperty, new Binding("Unresolved"));
        root.Children.Add(hintRow);

        hintRow.Children.Add(new TextBlock
        {
            Text = "Detected possible bond: '",
            Foreground = BondHintBrush,
            FontSize = 10,
            FontStyle = FontStyle.Italic
        });

        var detectedName = new TextBlock
        {
            Foreground = BondHintBrush,
            FontSize = 10,
            FontStyle = FontStyle.Italic
        };
        detectedName.Bind(TextBlock.TextProperty, new Binding("RawPhrase"));
        hintRow.Children.Add(detectedName);

        hintRow.Children.Add(new TextBlock
        {
            Text = "' — add manually if needed",
            Foreground = BondHintBrush,
            FontSize = 10,
            FontStyle = FontStyle.Italic
        });

        // Selectable list of matching cards
        var candidates = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<BondCandidate>((_, _) => BuildBondCandidateItem())
        };
        // Binds to the same Unresolved flag as the hint row but negated, so the list hides
        // whenever the hint shows.
        candidates.Bind(Visual.IsVisibleProperty, new Binding("!Unresolved"));
        // Each BondCandidate becomes one item whose DataContext is that candidate. The template
        // ignores its arguments and builds a fresh checkbox for every item.
        candidates.Bind(ItemsControl.ItemsSourceProperty, new Binding("Candidates"));
        root.Children.Add(candidates);

        return border;
    }

    /// <summary>
    /// Builds the view for a single list item. Its bindings resolve against the BondCandidate that
    /// the ItemsControl sets as the item's DataContext.
    /// </summary>
    private static Control BuildBondCandidateItem()
    {
        var checkBox = new CheckBox
        {
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // TwoWay, so ticking or clearing the box writes the new state back to Confirmed on the
        // candidate instead of only displaying it.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Confirmed") { Mode = BindingMode.TwoWay });
        checkBox.Bind(ContentControl.ContentProperty, new Binding("CardName"));
        return checkBox;
    }
}
