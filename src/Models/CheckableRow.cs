/*
 * Labelled row with a selection flag that notifies bindings only when the flag actually changes.
 */
using ReactiveUI;

namespace HeroscapeCardManager.Models;

public class CheckableRow : ReactiveObject
{
    private bool _isSelected;
    public string Label { get; set; } = "";
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
