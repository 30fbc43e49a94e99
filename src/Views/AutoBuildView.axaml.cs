/*
 * Code-behind for the auto-build window that connects its view model once the window has loaded. A
 * click handler sends remove-exclusion button presses to a command, and the view model receives
 * delegates for sending cards onward and for closing. Sending turns each card into an army item,
 * hands the list to the owner window's main view model, then closes.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HeroscapeCardManager.Views;

public partial class AutoBuildView : Window
{
    /// <summary>
    /// Member access through this property fails unless DataContext is an AutoBuildViewModel at
    /// that moment.
    /// </summary>
    private AutoBuildViewModel Vm => (AutoBuildViewModel)DataContext!;

    public AutoBuildView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        AddHandler(Avalonia.Controls.Button.ClickEvent, (s, ev) =>
        {
            // One window-level handler catches clicks that bubble up from any button. Only buttons
            // named BtnRemoveExclude that carry a string Tag act, and that Tag is the card name to
            // remove.
            if (ev.Source is Avalonia.Controls.Button btn && btn.Name == "BtnRemoveExclude"
                && btn.Tag is string cardName)
            {
                Vm.RemoveExcludeCommand.Execute(cardName).Subscribe();
                ev.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
        Vm.OnSendToArmy = SendToArmyBuilder;
        Vm.RequestClose = Close;
    }

    private async Task SendToArmyBuilder(List<CardData> cards)
    {
        // If the owner is not a window backed by a MainViewModel, nothing is sent and this window
        // stays open.
        if (Owner is Window owner && owner.DataContext is MainViewModel main)
        {
            var army = new List<ArmyCardItem>();
            foreach (var card in cards)
            {
                army.Add(new ArmyCardItem
                {
                    Name = card.Name,
                    Cost = card.Cost,
                    RenegadePoints = card.RenegadePoints,
                    UseRenegade = AppSettings.Load().UseRenegadePoints,
                    UnitType = card.UnitType,
                    FiguresPerCard = card.FiguresPerCard,
                    Bonded = new List<string>(card.Bonded)
                });
            }
            main.LoadGeneratedArmy(army);
            Close();
        }
    }
}
