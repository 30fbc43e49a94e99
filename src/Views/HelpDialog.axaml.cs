/*
 * Builds a help window from a fixed list of titled text sections, with a clickable table of
 * contents beside a scrolling body. The constructor creates the section list, and the controls are
 * only built once the window has loaded and its named XAML parts can be looked up. For each
 * section, OnLoaded adds a title and a body text block to the body panel. It also keeps each title
 * block in a second list in the same order, so the selected index in the contents list can be
 * turned straight into a scroll position. Two buttons close the window or open an update check as
 * a modal child dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace HeroscapeCardManager.Views;

public partial class HelpDialog : Window
{
    /// <summary>
    /// Fixed help content, built once per dialog; its order decides both the contents list order
    /// and the order of the text in the body.
    /// </summary>
    private readonly List<HelpSection> _sections;
    /// <summary>
    /// Heading blocks in the same order as _sections, so index i in the contents list and index i
    /// here refer to the same section; the scroll handler relies on this match.
    /// </summary>
    private readonly List<TextBlock> _sectionTitleBlocks = new();

    /// <summary>
    /// Only the data is prepared here; the text blocks are made in OnLoaded, after the XAML has
    /// been built and the named controls can be found.
    /// </summary>
    public HelpDialog()
    {
        InitializeComponent();
        _sections = BuildSections();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // These names must match controls declared in the dialog's XAML.
        var contentsList = this.FindControl<ListBox>("ContentsList");
        var bodyPanel = this.FindControl<StackPanel>("BodyPanel");

        // Each section adds exactly two children, title then body, so the panel holds 2 × section
        // count blocks in section order.
        foreach (var section in _sections)
        {
            // The heading has a larger, bold font and a top margin, which separates it from the
            // previous section's body.
            var title = new TextBlock
            {
                Text = section.Title,
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#282828")),
                Margin = new Thickness(0, 12, 0, 4)
            };
            // Wrapping lets long paragraphs and the "\n\n" breaks inside Body flow within the
            // panel's width.
            var body = new TextBlock
            {
                Text = section.Body,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#404040")),
                LineHeight = 20
            };
            // Only titles are stored, because they mark where each section starts and are the
            // scroll targets.
            _sectionTitleBlocks.Add(title);
            bodyPanel.Children.Add(title);
            bodyPanel.Children.Add(body);
        }

        // The titles are projected in the same order as _sections, which keeps the list index in
        // step with _sectionTitleBlocks.
        contentsList.ItemsSource = _sections.Select(s => s.Title).ToList();

        var bodyScroll = this.FindControl<ScrollViewer>("BodyScroll");
        // Selecting a contents entry scrolls the body so that section's heading is at the top, or
        // as near as the scroll range allows.
        contentsList.SelectionChanged += (_, _) =>
        {
            int index = contentsList.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, so this guard also covers a cleared
            // selection, not just an index past the end.
            if (index < 0 || index >= _sectionTitleBlocks.Count)
                return;

            // The heading's top-left corner is translated into the body panel's coordinates,
            // giving its distance from the top of the scrollable content; the result is null when
            // no transform between the two can be found.
            var point = _sectionTitleBlocks[index].TranslatePoint(new Point(0, 0), bodyPanel);
            if (point.HasValue)
            {
                double y = point.Value.Y;
                // The largest valid vertical offset is the content height minus the visible
                // height, floored at 0 for content shorter than the view. For example, with an
                // extent of 2000 and a viewport of 500, maxY is 1500.
                double maxY = Math.Max(0, bodyScroll.Extent.Height - bodyScroll.Viewport.Height);
                // The offset is clamped to [0, maxY], so a heading near the end cannot push the
                // view past the content. With the numbers above, a heading at y = 1800 scrolls to
                // 1500, and the last sections stay visible but not at the top.
                if (y > maxY) y = maxY;
                if (y < 0) y = 0;
                // Only the vertical offset changes; the current horizontal offset is kept.
                bodyScroll.Offset = new Vector(bodyScroll.Offset.X, y);
            }
        };

        this.FindControl<Button>("BtnClose").Click += (_, _) => Close();
        // The update dialog is shown modally with this window as owner, and the handler awaits it,
        // so control returns here only after it closes.
        this.FindControl<Button>("BtnHelpCheckUpdates").Click += async (_, _) =>
        {
            await new UpdateDialog().ShowDialog(this);
        };
    }

    /// <summary>
    /// Returns a new list on each call; the order of entries here is the order shown in both the
    /// contents list and the body. A section added here needs no other change, because the list and
    /// the body are both generated from it.
    /// </summary>
    private static List<HelpSection> BuildSections() => new()
    {
        new HelpSection("Getting Started",
            "Welcome to Heroscape Card Manager. This app keeps your entire Heroscape card collection in one place: every card's stats, abilities, bonding partners and artwork, plus tools to track what you own, what you want, and to build armies.\n\n" +
            "The main window has three panels. The left panel shows the selected card's stats — Life, Move, Range, Attack and Defence — in colour-coded bands. The centre panel shows the card's name, allegiance, cost, image, figures per card and bonding partners. The right panel lists the card's special abilities.\n\n" +
            "Your collection is stored on your own computer at %APPDATA%\\HeroscapeCardManager. Nothing is uploaded anywhere except when you choose to use the AI scan feature."),

        new HelpSection("Browsing Cards",
            "Use the Previous and Next buttons at the top to step through your cards one at a time.\n\n" +
            "The toolbar has a Search box and filter dropdowns for Allegiance, Type, Species and Cost. Pick any combination to narrow the list — the counter on the right shows how many cards match. Previous and Next then step through only the matching cards.\n\n" +
            "The search uses partial matching, so typing \"axe\" will find \"The Axegrinders of Burning Forge\". To clear a single filter, set it back to \"All\". The Clear button resets every filter at once."),

        new HelpSection("My Collection",
            "Click My Collection to open your collection list. Tick the Owned box for cards you have, set a Quantity for how many copies, and tick Wishlist for cards you want to acquire. The Custom Units toggle marks a card as your own custom creation.\n\n" +
            "Group the list by A–Z, Set, Allegiance, Custom Units or Wishlist, and filter to show All, Owned, or Not Owned cards. Use the search box to find a card by name. Double-click any card to jump straight to it on the main view.\n\n" +
            "The four summary boxes at the top show Total Cards, In My Collection (with completion percentage), Not Yet Owned, and Custom Units."),

        new HelpSection("Wishlist",
            "Mark any card as wishlisted from My Collection. Your wishlist is stored separately on your own computer — it never leaves with database exports and isn't affected when you import a database from someone else. You'll always keep your own wishlist regardless of what you import.\n\n" +
            "To print or share your wishlist, open the Army Builder and click ★ Wishlist. Your wishlisted cards are loaded as if they were an army, with quantities matching your wishlist. From there you can use Print or Save as PDF to produce a list you can take to a games shop or send to other players."),

        new HelpSection("Adding & Editing Cards",
            "Click Add Card to create a new card, or Edit Card to change the one you're viewing. Fill in the fields — name, allegiance, cost, stats, type, class, species, figures per card and so on. Pick the set from the Set dropdown, or type a brand-new set name if it isn't listed yet.\n\n" +
            "Click Browse to attach a card image. You can choose an image file or a PDF — a PDF is converted to an image automatically. Use Crop to trim the image: drag a box over the part you want to keep, use the Rotate buttons for 90° turns, or the Fine slider to straighten a slightly skewed scan, then click Apply Crop.\n\n" +
            "To save typing, click \"Scan card with AI\" to have the card image read automatically and the fields filled in for you. Review the results before saving — no scan is perfect. Each AI scan costs the developer a small amount, so a donation helps keep the feature available.\n\n" +
            "Click Save Card to store your changes. In Edit mode a Delete button is also available to remove the card permanently."),

        new HelpSection("Bonding",
            "Some Heroscape figures bond with others. On the Add/Edit Card screen, use the bonding search to add the cards a figure bonds with. Bonds are two-way: adding card A as bonded with card B automatically lets card B also show that bond.\n\n" +
            "When you build an army, a green dot appears next to any card that has an active bond with another card in that same army, so you can see your bonding chains at a glance."),

        new HelpSection("Building an Army",
            "Click Army to open the Army Builder. Browse to a card and click Add to Army to include it. The points total updates as you add cards, measured against your points limit.\n\n" +
            "The builder enforces the standard rules: a Unique Hero or Unique Squad can only be added once, and by default you can't add more copies than you own. Tick \"Allow unowned cards\" to bypass the ownership checks when you're planning a wishlist army.\n\n" +
            "Save an army to a .hsarmy file and load it back later. Use ★ Wishlist to load your wishlist as an army. Clear empties the builder. Print and Save as PDF produce a printed list of your current army.\n\n" +
            "Auto Build (on the main toolbar) generates a random army for you within constraints you choose: points target, figure limit, hero count and so on. Useful for quick games or for inspiration."),

        new HelpSection("Importing, Exporting & Sharing",
            "From My Collection, use Export Database to save your collection to a .hsmpkg package file (database + card images). If you have any custom cards, you'll be asked whether to include them in the export.\n\n" +
            "Use Import Database to bring in someone else's collection. You'll be offered two choices:\n\n" +
            "Replace — your current collection is replaced entirely. A backup of your existing collection is saved first to a separate file so you can roll back if needed.\n\n" +
            "Merge — the incoming cards are blended into your current collection. Cards you don't already have are added. Cards you do have are updated with the incoming card data (stats, abilities, images), but your owned status, quantity, custom flag and wishlist are always preserved.\n\n" +
            "Your wishlist never travels with exports and is never imported from someone else's database."),

        new HelpSection("Updates",
            "Click ⟳ Check for Updates on the main toolbar (or from inside the Help dialog) to check whether a new program version or master database is available.\n\n" +
            "If an update is offered, you'll see what's new (version, release date, and a short changelog) before you decide. Click Download to save the update to your system Downloads folder. To install a program update, run the downloaded installer; to apply a database update, use Import Database in My Collection and choose Merge (recommended) or Replace.\n\n" +
            "Updates are entirely optional — the app never installs anything automatically."),

        new HelpSection("Saving Your Work",
            "While you work, your changes are held in a temporary working copy of your database. Nothing is written to your real collection until you choose to save.\n\n" +
            "When you close the app, if you've made changes you'll be asked what to do: Save and Exit writes your changes permanently, Discard Changes throws them away, and Cancel keeps the app open. This means you can experiment freely and back out if you change your mind — but remember to choose Save and Exit when you want to keep your work.\n\n" +
            "Wishlist changes are written immediately as you make them — they're not part of the session, so they always persist."),

        new HelpSection("Quick Reference",
            "Previous / Next — step through the current (filtered) card list.\n" +
            "Search box — find a card by any part of its name.\n" +
            "Allegiance / Type / Species / Cost — filter the card list.\n" +
            "My Collection — open your owned/wishlisted cards list.\n" +
            "Add Card / Edit Card — create or change a card.\n" +
            "Army — open the Army Builder.\n" +
            "Auto Build — generate a random army within constraints.\n" +
            "⟳ Check for Updates — check for new versions or database updates.\n" +
            "♥ Donate — support the developer (opens PayPal).\n" +
            "Help — this guide.\n\n" +
            "In My Collection: Owned tick, Quantity, Wishlist tick, Custom toggle, group and filter buttons, Export Database, Import Database, double-click to view a card.\n\n" +
            "In Army Builder: Edit, Save, Load, ★ Wishlist (load your wishlist as an army), Clear, Print, Save as PDF, Add to Army from the main view.\n\n" +
            "On close: Save and Exit / Discard Changes / Cancel."),

        new HelpSection("Support",
            "Heroscape Card Manager is made and maintained by one person, as a free fan-built tool. If you find it useful, a donation is genuinely appreciated and helps cover the cost of the AI scanning feature.\n\n" +
            "Donate: https://donate.example/card-manager\n" +
            "Contact: support@card-manager.example")
    };

    /// <summary>
    /// Title is used both as the contents list entry and as the heading in the body, while Body is
    /// plain text with "\n" line breaks and no markup.
    /// </summary>
    private record HelpSection(string Title, string Body);
}
