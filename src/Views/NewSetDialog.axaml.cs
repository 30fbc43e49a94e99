/*
 * Collects a label, release date, wave number and position for a newly seen set, and turns the
 * chosen position into a fractional sort order that falls between neighbouring sets. The
 * constructor loads the existing set metadata. OnLoaded fills the header and position list and
 * wires both buttons. After the window closes, the caller reads Saved and the Result properties.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.Views;

public partial class NewSetDialog : Window
{
    private readonly List<(string Name, double SortOrder)> _sets;
    private readonly string _newSetName;

    public bool   Saved           { get; private set; }
    public string ResultLabel     { get; private set; } = "";
    public string ResultReleaseDate { get; private set; } = "";
    public string ResultWaveNumber  { get; private set; } = "";
    public double ResultSortOrder { get; private set; } = 999;

    public NewSetDialog(string newSetName)
    {
        InitializeComponent();
        _newSetName = newSetName;
        _sets = DatabaseService.GetAllSetMetadata();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        var header = this.FindControl<TextBlock>("HeaderText")!;
        header.Text = $"‘{_newSetName}’ is a new set";

        var cmb = this.FindControl<ComboBox>("CmbPlaceAfter")!;
        var items = new List<string> { "(at the very beginning)" };
        items.AddRange(_sets.Select(s => s.Name));
        cmb.ItemsSource = items;
        // With no existing sets, the last item is the "beginning" entry at index 0, so the sort
        // order becomes -1.
        cmb.SelectedIndex = items.Count - 1; // default: after last existing set

        this.FindControl<Button>("BtnSave")!.Click += (_, _) =>
        {
            ResultLabel       = this.FindControl<TextBox>("TxtLabel")!.Text       ?? "";
            ResultReleaseDate = this.FindControl<TextBox>("TxtReleaseDate")!.Text ?? "";
            ResultWaveNumber  = this.FindControl<TextBox>("TxtWaveNumber")!.Text   ?? "";

            // Combo index i means "after _sets[i-1]", because the "(at the very beginning)" entry
            // sits in front of the set names.
            int placeIndex = cmb.SelectedIndex; // 0 or none = beginning, 1..n = after set n-1

            double sortOrder;
            // Example with sort orders 1, 2, 3: index 0 gives 0, index 2 gives (2+3)/2 = 2.5, and
            // index 3 gives (3+5)/2 = 4.
            if (placeIndex <= 0)
                sortOrder = (_sets.Count > 0 ? _sets[0].SortOrder : 0) - 1;
            else
            {
                double prev = _sets[placeIndex - 1].SortOrder;
                // Past the last set there is no next neighbour, so prev + 2 stands in for one and
                // the midpoint is prev + 1.
                double next = placeIndex < _sets.Count ? _sets[placeIndex].SortOrder : prev + 2;
                sortOrder = (prev + next) / 2.0;
            }

            ResultSortOrder = sortOrder;
            Saved = true;
            Close();
        };

        this.FindControl<Button>("BtnCancel")!.Click += (_, _) =>
        {
            Saved = false;
            Close();
        };
    }
}
