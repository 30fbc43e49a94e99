/*
 * A row in the set filter list, either a header or a selectable set; only IsSelected raises change
 * notifications for bound views.
 */
using ReactiveUI;

namespace HeroscapeCardManager.Models;

public class SetFilterRow : ReactiveObject
{
    private bool _isSelected;
    public string SetName { get; set; } = "";
    public string WaveLabel { get; set; } = "";
    public bool IsHeader { get; set; }
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
