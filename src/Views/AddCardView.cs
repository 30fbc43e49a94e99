/*
 * Builds the Add Card dialog entirely in code. The window's content is a dock panel with a fixed
 * header and footer around a scrolling form of four sections: image and scanning, card details,
 * bonding, and abilities. Nearly every control takes its text, command, visibility or enabled
 * state from bindings resolved against the window's data context. Shared looks come from
 * class-based styles registered once in AddStyles, and small static factories stamp out repeated
 * controls. The scan and crop buttons are registered in a name scope that is attached to the
 * window and completed only after the whole tree is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace HeroscapeCardManager.Views
{
    /// <summary>
    /// Dialog window for the Add Card form. The view model drives the title, the
    /// commands and which controls are visible or enabled.
    /// </summary>
    public partial class AddCardView : Window
    {
        /// <summary>
        /// Builds the whole control tree at construction, so the window is complete before a data
        /// context is assigned; the bindings resolve once one is set.
        /// </summary>
        public AddCardView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets window sizing, stores IntConverter under the key IntStr and reads it back for the
        /// stat boxes, and adds styles before any control is created. It then assembles the dock
        /// panel. The header and footer must be added before the scroll viewer: with LastChildFill
        /// the final child takes the remaining space, so adding the form earlier would make the
        /// footer fill instead. The name scope is filled while the sections are built, and it is
        /// attached to the window and completed only at the end, after every Register call.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            this.Bind(TitleProperty, new Binding("Title"));
            Width = 720;
            Height = 780;
            MinWidth = 600;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Hex("#FFFFFF");
            CanResize = true;

            Resources.Add("IntStr", IntConverter);
            var intStr = (IValueConverter)Resources["IntStr"]!;

            AddStyles();

            var root = new DockPanel { LastChildFill = true };
            root.Children.Add(BuildHeader());
            root.Children.Add(BuildFooter());

            var form = new StackPanel { Spacing = 12 };
            form.Children.Add(BuildImageSection(nameScope));
            form.Children.Add(BuildDetailsSection(intStr));
            form.Children.Add(BuildBondingSection());
            form.Children.Add(BuildAbilitiesSection());
            form.Children.Add(new Border { Height = 20 });

            root.Children.Add(new ScrollViewer
            {
                Padding = new Thickness(16, 12),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = form
            });

            Content = root;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Parses a colour string such as "#1565C0", or one with an alpha prefix such as
        /// "#00FFFFFF" (fully transparent), into an immutable solid brush; each call creates a new
        /// brush.
        /// </summary>
        private static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

        /// <summary>
        /// Registers window-level styles matched by control type plus style class. Controls opt in
        /// by adding the class name, e.g. Field adds "field" and the footer buttons add "save-btn"
        /// or "delete-btn".
        /// </summary>
        private void AddStyles()
        {
            // Compact single-line look for TextBoxes carrying the "field" class: a fixed height of
            // 28, small padding and 13pt text.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("field"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                }
            });

            // Grey 12pt captions used by Label. Callers that set Margin locally (the renegade
            // caption and hint, the figures caption) override the 4px right gap, since a local
            // value wins over a style setter.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.ForegroundProperty, Hex("#555555")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                }
            });

            // Primary action look (blue fill, white semibold text) for the footer's Save button.
            Styles.Add(new Style(x => x.OfType<Button>().Class("save-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#1565C0")),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#FFFFFF")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 8)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                }
            });

            // Same shape as save-btn but red; used for Delete Card in the footer.
            Styles.Add(new Style(x => x.OfType<Button>().Class("delete-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#C62828")),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#FFFFFF")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 8)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                }
            });

            // Neutral grey look for the header's Cancel button; unlike save and delete it keeps
            // the default font weight.
            Styles.Add(new Style(x => x.OfType<Button>().Class("cancel-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#EEEEEE")),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#333333")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 8)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                }
            });

            // Light blue look for the "+ Add Ability" button, smaller than the footer buttons
            // (12pt, 8x4 padding).
            Styles.Add(new Style(x => x.OfType<Button>().Class("add-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#E3F2FD")),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#1565C0")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                }
            });

            // Transparent background with red text. MinWidth of 0 removes any minimum width, so
            // the button can be as narrow as its content plus the 4x2 padding.
            Styles.Add(new Style(x => x.OfType<Button>().Class("remove-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#00FFFFFF")),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#C62828")),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2)),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                }
            });

            // Stat inputs sit on the coloured tiles built in StatBox, so the TextBox itself is
            // transparent and borderless. It uses large bold white centred text, a white caret and
            // a half-transparent white selection so the text stays readable on the dark tile
            // colours.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("stat-input"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#00FFFFFF")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#FFFFFF")),
                    new Setter(TemplatedControl.FontSizeProperty, 22d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBox.CaretBrushProperty, Hex("#FFFFFF")),
                    new Setter(TextBox.SelectionBrushProperty, Hex("#80FFFFFF")),
                }
            });

            // The TextBox template draws its box with an inner Border named PART_BorderElement.
            // This selector targets that part, so the inner border is also transparent and
            // borderless, not only the control.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("stat-input").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Hex("#00FFFFFF")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // Same setters under the :pointerover pseudo-class, so the inner border stays
            // transparent while the pointer is over a stat input.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("stat-input").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Hex("#00FFFFFF")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // Same again for :focus, so the tile colour still shows while a stat is being edited.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("stat-input").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Hex("#00FFFFFF")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                }
            });
        }

        /// <summary>
        /// Top bar showing the bound Title on the left and Cancel on the right; it is docked to the
        /// top of the window's dock panel.
        /// </summary>
        private Control BuildHeader()
        {
            // The star column takes all spare width, which pushes the Auto-sized Cancel button to
            // the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var title = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = Hex("#282828"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Binds the same Title path the window uses for its caption, so the header text and
            // the window title match.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            Grid.SetColumn(title, 0);
            grid.Children.Add(title);

            var cancel = new Button { Content = "Cancel" };
            cancel.Classes.Add("cancel-btn");
            cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            Grid.SetColumn(cancel, 1);
            grid.Children.Add(cancel);

            // A bottom border of 1 draws a divider between the header and the scrolling form.
            var header = new Border
            {
                Background = Hex("#F5F5F5"),
                BorderBrush = Hex("#DDDDDD"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 8),
                Child = grid
            };
            DockPanel.SetDock(header, Dock.Top);
            return header;
        }

        /// <summary>
        /// Bottom bar with Delete Card and Save Card, right-aligned and docked to the bottom.
        /// </summary>
        private Control BuildFooter()
        {
            // Column 0 is an empty star spacer. The buttons sit in columns 1 and 2, so they are
            // pushed to the right with Save last.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

            var delete = new Button { Content = "Delete Card", Margin = new Thickness(0, 0, 8, 0) };
            delete.Classes.Add("delete-btn");
            delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
            // Delete is shown only while IsEditMode is true, so a new card shows only Save. Its
            // 8px right margin separates it from Save.
            delete.Bind(IsVisibleProperty, new Binding("IsEditMode"));
            // The "!" prefix negates IsBusy, so both footer buttons are disabled while the view
            // model reports it is busy.
            delete.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            Grid.SetColumn(delete, 1);
            grid.Children.Add(delete);

            var save = new Button { Content = "Save Card" };
            save.Classes.Add("save-btn");
            save.Bind(Button.CommandProperty, new Binding("SaveCommand"));
            save.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            Grid.SetColumn(save, 2);
            grid.Children.Add(save);

            var footer = new Border
            {
                Background = Hex("#FFFFFF"),
                BorderBrush = Hex("#DDDDDD"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 12),
                Child = grid
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            return footer;
        }

        /// <summary>
        /// Section heading text; callers pick the bottom gap, e.g. 8 under "Card Image" and 4 under
        /// headings whose parent StackPanel already spaces children by 8.
        /// </summary>
        private static TextBlock Heading(string text, double bottomMargin) => new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, bottomMargin),
            Foreground = Hex("#333333")
        };

        /// <summary>
        /// White rounded card with a 1px grey border that wraps the details, bonding and abilities
        /// sections; the image section uses its own grey borderless frame instead.
        /// </summary>
        private static Border Section(Control child) => new Border
        {
            Background = Hex("#FFFFFF"),
            BorderBrush = Hex("#DDDDDD"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = child
        };

        /// <summary>
        /// Creates a full-width button, sets its Name and registers it under the same name in the
        /// given scope, so it can be looked up by name once the scope is attached to the window.
        /// The style class and height vary per caller: 40 for the free scan, 36 for the other two
        /// scans and 30 for the key button.
        /// </summary>
        private static Button ScanButton(NameScope nameScope, string name, string cssClass, string content, double height)
        {
            var button = new Button
            {
                Name = name,
                Content = content,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register(name, button);
            button.Classes.Add(cssClass);
            return button;
        }

        /// <summary>
        /// The left column holds a 140x100 preview tile. The right column holds the image buttons,
        /// the scan buttons with a note, and a bound status line.
        /// </summary>
        private Control BuildImageSection(NameScope nameScope)
        {
            // A Panel places all its children in the same area, so the image and the "No image"
            // text overlap and visibility alone decides which one shows.
            var preview = new Panel();

            var image = new Image { Stretch = Stretch.Uniform };
            image.Bind(Image.SourceProperty, new Binding("CurrentCardImage"));
            // HasCardImage and its negation below are complementary, so exactly one of the image
            // and the placeholder is visible at a time.
            image.Bind(IsVisibleProperty, new Binding("HasCardImage"));
            preview.Children.Add(image);

            var noImage = new TextBlock
            {
                Text = "No image",
                Foreground = Hex("#999999"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            noImage.Bind(IsVisibleProperty, new Binding("!HasCardImage"));
            preview.Children.Add(noImage);

            // ClipToBounds keeps a scaled image inside the fixed 140x100 tile; the right margin of
            // 12 separates it from the action column.
            var previewBorder = new Border
            {
                Width = 140,
                Height = 100,
                Background = Hex("#E0E0E0"),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 12, 0),
                ClipToBounds = true,
                Child = preview
            };
            Grid.SetColumn(previewBorder, 0);

            var browse = new Button { Content = "Browse Image…" };
            browse.Classes.Add("toolbar-btn");
            browse.Bind(Button.CommandProperty, new Binding("BrowseImageCommand"));

            var crop = new Button { Content = "Crop Image" };
            crop.Classes.Add("toolbar-btn");
            // Crop is named and registered so it can be found by name; it is enabled only while
            // HasCardImage is true.
            crop.Name = "BtnCropImage";
            nameScope.Register("BtnCropImage", crop);
            crop.Bind(IsEnabledProperty, new Binding("HasCardImage"));

            var imageButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            imageButtons.Children.Add(browse);
            imageButtons.Children.Add(crop);

            // All three scan buttons share the CanScan enabled binding; the set-own-key button has
            // no binding here and stays enabled.
            var scanFree = ScanButton(nameScope, "BtnScanFree", "toolbar-btn-green", "Scan card (free)", 40);
            scanFree.Bind(IsEnabledProperty, new Binding("CanScan"));

            var scanClaude = ScanButton(nameScope, "BtnScanClaude", "toolbar-btn", "Scan with Claude (premium)", 36);
            scanClaude.Bind(IsEnabledProperty, new Binding("CanScan"));

            var scanOwnKey = ScanButton(nameScope, "BtnScanOwnKey", "toolbar-btn", "Scan with my own key", 36);
            scanOwnKey.Bind(IsEnabledProperty, new Binding("CanScan"));
            // The own-key scan button starts hidden; its IsVisible is a plain local value, not a
            // binding.
            scanOwnKey.IsVisible = false;

            var setOwnKey = ScanButton(nameScope, "BtnSetOwnKey", "toolbar-btn", "Use my own API key…", 30);

            var scanNote = new TextBlock
            {
                Text = "Free scan uses Google Gemini. Claude (premium) uses the developer's API budget — donations appreciated.",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = Hex("#888888")
            };

            // Child order is display order from top to bottom: the free scan first and tallest,
            // then the other scan options, the key button and the explanatory note.
            var scanButtons = new StackPanel { Spacing = 6 };
            scanButtons.Children.Add(scanFree);
            scanButtons.Children.Add(scanClaude);
            scanButtons.Children.Add(scanOwnKey);
            scanButtons.Children.Add(setOwnKey);
            scanButtons.Children.Add(scanNote);

            var status = new TextBlock
            {
                FontSize = 11,
                Foreground = Hex("#777777"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480
            };
            // ScanStatus text wraps within 480 pixels, so long status messages grow downward
            // instead of widening the column.
            status.Bind(TextBlock.TextProperty, new Binding("ScanStatus"));

            // Centred vertically beside the preview tile, so whichever of the two is shorter is
            // centred against the taller.
            var actions = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(imageButtons);
            actions.Children.Add(scanButtons);
            actions.Children.Add(status);
            Grid.SetColumn(actions, 1);

            // The Auto column sizes to the preview tile (140 plus the 12 margin); the star column
            // gives the actions the remaining width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            grid.Children.Add(previewBorder);
            grid.Children.Add(actions);

            var content = new StackPanel();
            content.Children.Add(Heading("Card Image", 8));
            content.Children.Add(grid);

            // A grey borderless frame rather than Section, which sets the image area apart from
            // the white sections below.
            return new Border
            {
                Background = Hex("#F5F5F5"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Child = content
            };
        }

        /// <summary>
        /// Creates a "label"-class caption placed in the given grid cell; row and column are
        /// attached properties read by the parent Grid.
        /// </summary>
        private static TextBlock Label(string text, int row, int column)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("label");
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            return label;
        }

        /// <summary>
        /// Creates a text box two-way bound to the path in the given cell. rightMargin is the gap
        /// to the next column; callers pass 0 for the last column so its input lines up with the
        /// grid's right edge.
        /// </summary>
        private static TextBox Field(string path, int row, int column, double rightMargin)
        {
            var field = new TextBox { Margin = new Thickness(0, 2, rightMargin, 0) };
            field.Classes.Add("field");
            // TwoWay is set explicitly so user edits flow back to the view model property, not
            // only model changes into the box.
            field.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            return field;
        }

        /// <summary>
        /// Four equal star columns, with captions in row 0 and inputs in row 1. Each call returns a
        /// new grid because a control can have only one parent.
        /// </summary>
        private static Grid FourColumnGrid() => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        /// <summary>
        /// Builds a stat tile: a caption above an 80x44 border filled with the given colour,
        /// holding a transparent "stat-input" text box. The text is two-way bound through the
        /// supplied converter, which is the IntStr resource for all six stats.
        /// </summary>
        private static Control StatBox(string label, string background, string path, IValueConverter converter)
        {
            var input = new TextBox { Padding = new Thickness(0) };
            input.Classes.Add("stat-input");
            // The converter sits between the view model value at the path and the string Text, so
            // its back-conversion decides what typed text reaches the model.
            input.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, Converter = converter });

            var box = new StackPanel();
            box.Children.Add(new TextBlock
            {
                Text = label,
                FontWeight = FontWeight.SemiBold,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Hex("#555555"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            box.Children.Add(new Border
            {
                Background = Hex(background),
                CornerRadius = new CornerRadius(4),
                Width = 80,
                Height = 44,
                Child = input
            });
            return box;
        }

        /// <summary>
        /// Creates a check box with a two-way IsChecked binding, so ticking it writes the value
        /// back to the view model path.
        /// </summary>
        private static CheckBox FlagBox(string content, string path)
        {
            var check = new CheckBox { Content = content, FontSize = 13 };
            check.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return check;
        }

        /// <summary>
        /// Builds two label/input rows, the six coloured stat tiles, the renegade points row and
        /// the flag rows, all wrapped in a Section.
        /// </summary>
        private Control BuildDetailsSection(IValueConverter intStr)
        {
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(Heading("Card Details", 4));

            // Row 0 holds the captions and row 1 the matching inputs; the shared column index ties
            // each caption to its input.
            var firstRow = FourColumnGrid();
            firstRow.Children.Add(Label("Name", 0, 0));
            firstRow.Children.Add(Label("Allegiance", 0, 1));
            firstRow.Children.Add(Label("Set Name", 0, 2));
            firstRow.Children.Add(Label("Type", 0, 3));
            firstRow.Children.Add(Field("Name", 1, 0, 8));
            firstRow.Children.Add(Field("Allegiance", 1, 1, 8));

            // Set name uses an AutoCompleteBox that offers SetNameOptions entries starting with
            // the typed text. Any other text still passes through the two-way SetName binding.
            var setName = new AutoCompleteBox
            {
                FilterMode = AutoCompleteFilterMode.StartsWith,
                Margin = new Thickness(0, 2, 8, 0)
            };
            setName.Classes.Add("field");
            setName.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("SetNameOptions"));
            setName.Bind(AutoCompleteBox.TextProperty, new Binding("SetName") { Mode = BindingMode.TwoWay });
            Grid.SetRow(setName, 1);
            Grid.SetColumn(setName, 2);
            firstRow.Children.Add(setName);

            // UnitType fills the "Type" column; as the last column it gets a right margin of 0.
            firstRow.Children.Add(Field("UnitType", 1, 3, 0));
            content.Children.Add(firstRow);

            var secondRow = FourColumnGrid();
            secondRow.Children.Add(Label("Class", 0, 0));
            secondRow.Children.Add(Label("Species", 0, 1));
            secondRow.Children.Add(Label("Personality", 0, 2));
            secondRow.Children.Add(Label("Size", 0, 3));
            secondRow.Children.Add(Field("CardClass", 1, 0, 8));
            secondRow.Children.Add(Field("Species", 1, 1, 8));
            secondRow.Children.Add(Field("Personality", 1, 2, 8));
            secondRow.Children.Add(Field("Size", 1, 3, 0));
            content.Children.Add(secondRow);

            // Stats are laid out in a horizontal row with 12px spacing. With six 80-wide tiles the
            // row is 6x80 + 5x12 = 540 pixels wide.
            var stats = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(0, 8, 0, 0)
            };
            stats.Children.Add(StatBox("Cost", "#4A4A4A", "Cost", intStr));
            stats.Children.Add(StatBox("Life", "#B41E1E", "Life", intStr));
            stats.Children.Add(StatBox("Move", "#287840", "Move", intStr));
            stats.Children.Add(StatBox("Range", "#64646E", "Range", intStr));
            stats.Children.Add(StatBox("Attack", "#BE281E", "Attack", intStr));
            stats.Children.Add(StatBox("Defence", "#1E50A0", "Defence", intStr));
            content.Children.Add(stats);

            // Three columns: the caption sized to its content, a fixed 100-wide input, and the
            // hint taking the rest.
            var renegade = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,100,*"),
                Margin = new Thickness(0, 8, 0, 0)
            };
            var renegadeLabel = Label("Renegade Points", 0, 0);
            renegadeLabel.VerticalAlignment = VerticalAlignment.Center;
            renegadeLabel.Margin = new Thickness(0, 0, 8, 0);
            renegade.Children.Add(renegadeLabel);

            // Bound as text to RenegadePointsText without a converter; the placeholder dash shows
            // while the box is empty.
            var renegadePoints = new TextBox { PlaceholderText = "—" };
            renegadePoints.Classes.Add("field");
            renegadePoints.Bind(TextBox.TextProperty, new Binding("RenegadePointsText") { Mode = BindingMode.TwoWay });
            Grid.SetColumn(renegadePoints, 1);
            renegade.Children.Add(renegadePoints);

            var renegadeHint = Label("Leave blank to use the standard Cost.", 0, 2);
            renegadeHint.VerticalAlignment = VerticalAlignment.Center;
            renegadeHint.Margin = new Thickness(8, 0, 0, 0);
            renegade.Children.Add(renegadeHint);
            content.Children.Add(renegade);

            // Row 0 has Custom on the left and Classic and Renegade right-aligned. Row 1 has the
            // figures caption and its box.
            var flags = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(0, 8, 0, 0)
            };

            var custom = FlagBox("Custom card", "IsCustom");
            Grid.SetRow(custom, 0);
            Grid.SetColumn(custom, 0);
            flags.Children.Add(custom);

            var edition = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            edition.Children.Add(FlagBox("Classic", "IsClassic"));
            edition.Children.Add(FlagBox("Renegade", "IsRenegade"));
            Grid.SetRow(edition, 0);
            Grid.SetColumn(edition, 1);
            // Spanning both Auto columns lets the edition check boxes sit together at the right
            // while the figures box in row 1 uses column 1 alone.
            Grid.SetColumnSpan(edition, 2);
            flags.Children.Add(edition);

            var figuresLabel = Label("Figures Per Card", 1, 0);
            figuresLabel.Margin = new Thickness(0, 8, 0, 0);
            flags.Children.Add(figuresLabel);

            // FiguresPerCard is bound directly, without the IntStr converter used by the stat
            // tiles.
            var figures = new TextBox { Width = 80, Margin = new Thickness(0, 8, 8, 0) };
            figures.Bind(TextBox.TextProperty, new Binding("FiguresPerCard") { Mode = BindingMode.TwoWay });
            figures.Classes.Add("field");
            Grid.SetRow(figures, 1);
            Grid.SetColumn(figures, 1);
            flags.Children.Add(figures);

            content.Children.Add(flags);

            return Section(content);
        }

        /// <summary>
        /// Creates an italic grey hint whose visibility follows the given path. Callers pass a
        /// negated count such as "!SelectedBonds.Count", so the hint shows only when the list is
        /// empty (a count of 0 negates to true).
        /// </summary>
        private static TextBlock EmptyHint(string text, string visiblePath)
        {
            var hint = new TextBlock
            {
                Text = text,
                Foreground = Hex("#AAAAAA"),
                FontSize = 12,
                FontStyle = FontStyle.Italic
            };
            hint.Bind(IsVisibleProperty, new Binding(visiblePath));
            return hint;
        }

        /// <summary>
        /// Builds a search box, the bound search results, the selected bonds with their empty hint,
        /// then the suggestions with a note, all wrapped in a Section.
        /// </summary>
        private Control BuildBondingSection()
        {
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(Heading("Bonding", 4));

            var search = new TextBox { PlaceholderText = "Search cards to add bonds…" };
            search.Classes.Add("field");
            search.Bind(TextBox.TextProperty, new Binding("BondSearchText") { Mode = BindingMode.TwoWay });
            content.Children.Add(search);

            // Each search result is drawn with AddBondTemplate. The list is shown only while
            // BondSearchResults has items, since a count of 0 reads as false.
            var searchResults = new ItemsControl { ItemTemplate = AddBondTemplate };
            searchResults.Bind(ItemsControl.ItemsSourceProperty, new Binding("BondSearchResults"));
            searchResults.Bind(IsVisibleProperty, new Binding("BondSearchResults.Count"));
            content.Children.Add(searchResults);

            // Bonds already chosen, each drawn with BondRowTemplate.
            var bonds = new ItemsControl { ItemTemplate = BondRowTemplate };
            bonds.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedBonds"));
            content.Children.Add(bonds);

            content.Children.Add(EmptyHint("No bonds added.", "!SelectedBonds.Count"));

            // The template builds a new panel for each suggestion and ignores both factory
            // arguments; the suggestion reaches the panel as its data context through the item
            // container.
            var suggestions = new ItemsControl
            {
                Margin = new Thickness(0, 12, 0, 0),
                ItemTemplate = new FuncDataTemplate<Models.BondSuggestion>((_, _) => BuildBondPanel())
            };
            suggestions.Bind(ItemsControl.ItemsSourceProperty, new Binding("BondSuggestions"));
            // The suggestion list and the note below share the same count binding, so they appear
            // and disappear together.
            suggestions.Bind(IsVisibleProperty, new Binding("BondSuggestions.Count"));
            content.Children.Add(suggestions);

            var suggestionNote = new TextBlock
            {
                Text = "Confirmed bonds are saved when you save the card.",
                Foreground = Hex("#888888"),
                FontSize = 10,
                FontStyle = FontStyle.Italic,
                Margin = new Thickness(0, 8, 0, 0)
            };
            suggestionNote.Bind(IsVisibleProperty, new Binding("BondSuggestions.Count"));
            content.Children.Add(suggestionNote);

            return Section(content);
        }

        /// <summary>
        /// Builds a header row with the heading and an add button, then the ability list and an
        /// empty hint, all wrapped in a Section.
        /// </summary>
        private Control BuildAbilitiesSection()
        {
            // Unlike the other sections, this heading is built inline in a grid so the add button
            // can sit at its right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var heading = new TextBlock
            {
                Text = "Abilities",
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hex("#333333")
            };
            Grid.SetColumn(heading, 0);
            header.Children.Add(heading);

            var add = new Button { Content = "+ Add Ability" };
            add.Classes.Add("add-btn");
            add.Bind(Button.CommandProperty, new Binding("AddAbilityCommand"));
            Grid.SetColumn(add, 1);
            header.Children.Add(add);

            // BuildAbilityItem builds one panel for each AbilityEditItem, and each panel's
            // bindings resolve against its own item.
            var abilities = new ItemsControl { ItemTemplate = new FuncDataTemplate<Models.AbilityEditItem>((_, _) => BuildAbilityItem()) };
            abilities.Bind(ItemsControl.ItemsSourceProperty, new Binding("Abilities"));

            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(header);
            content.Children.Add(abilities);
            // Shows "No abilities added." only while Abilities is empty, using the same
            // negated-count pattern as the bonding hint.
            content.Children.Add(EmptyHint("No abilities added.", "!Abilities.Count"));

            return Section(content);
        }
    }
}
