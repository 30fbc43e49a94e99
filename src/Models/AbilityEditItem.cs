/*
 * Editable ability row whose Name and Description raise change notifications only when the new
 * value differs.
 */
using System.Reactive;
using ReactiveUI;

namespace HeroscapeCardManager.Models;

public class AbilityEditItem : ReactiveObject
{
    private string _name = "";
    private string _description = "";

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    /// <summary>
    /// Starts as null and must be assigned before anything binds to or invokes it.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; set; } = null!;
}
