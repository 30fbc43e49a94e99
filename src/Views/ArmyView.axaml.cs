/*
 * Connects the window to its ArmyViewModel by handing it delegates for closing, message and yes/no
 * dialogs, file pickers and print preview, so the view model can request these without touching
 * Avalonia types. The wiring happens in OnLoaded, so DataContext must already be an ArmyViewModel
 * by then, and the delegates are set only from that point. The picker delegates turn the chosen
 * storage item into a local path, or null when nothing was picked. The two dialog helpers build a
 * small modal window with MakeDialog and DialogContent and finish when it closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using HeroscapeCardManager.Models;
using HeroscapeCardManager.ViewModels;

namespace HeroscapeCardManager.Views
{
    /// <summary>
    /// Thin view controller for ArmyView.axaml.
    ///
    /// Responsibilities (all framework-specific):
    ///   - Provide the Avalonia StorageProvider dialogs as delegates for saving, loading and PDF export
    ///   - Provide the print preview window as a delegate
    ///   - Provide dialog helper methods (ShowMessageAsync / ShowConfirmAsync)
    ///
    /// Everything else (commands, business logic) lives in ArmyViewModel.
    /// </summary>
    public partial class ArmyView : Window
    {
        public ArmyView()
        {
            InitializeComponent();
        }

        #region Convenience property

        /// <summary>
        /// Cast on every access: a DataContext of another type throws InvalidCastException, and a
        /// null one yields null, so the first member access throws.
        /// </summary>
        private ArmyViewModel Vm => (ArmyViewModel)DataContext!;

        #endregion

        #region Lifecycle

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Wire ViewModel delegates to this view
            Vm.RequestClose = Close;
            Vm.ShowMessage = ShowMessageAsync;
            Vm.ConfirmAsync = ShowConfirmAsync;
            Vm.OpenSaveFileAsync = OpenSaveFilePickerAsync;
            Vm.OpenLoadFileAsync = OpenLoadFilePickerAsync;
            Vm.OpenSavePdfAsync = OpenSavePdfPickerAsync;
            Vm.ShowPrintPreviewAsync = OpenPrintPreviewAsync;
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Every closing request disposes the view model, before the base handler runs.
            Vm.Dispose();
            base.OnClosing(e);
        }

        #endregion

        #region Platform dialog delegates

        private async Task OpenPrintPreviewAsync(string pdfPath)
        {
            var preview = new PrintPreviewDialog(pdfPath);
            // Awaited so the view model's task completes only after the modal preview window is
            // closed.
            await preview.ShowDialog(this);
        }

        private async Task<string?> OpenSaveFilePickerAsync()
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Army",
                SuggestedFileName = "army.hsarmy",
                DefaultExtension = "hsarmy",
                FileTypeChoices =
                [
                    new FilePickerFileType("Heroscape Army")
                {
                    Patterns = ["*.hsarmy"]
                }
                ]
            });
            // A cancelled dialog gives a null file, which reaches the view model as a null path.
            return file?.Path.LocalPath;
        }

        private async Task<string?> OpenLoadFilePickerAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load Army",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Heroscape Army")
                {
                    Patterns = ["*.hsarmy"]
                }
                ]
            });
            // On cancel the picker returns an empty list, mapped to null; with AllowMultiple false
            // only the first entry is read.
            return files.Count == 0 ? null : files[0].Path.LocalPath;
        }

        private async Task<string?> OpenSavePdfPickerAsync()
        {
            IStorageFile? pdfFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Army as PDF",
                SuggestedFileName = "army.pdf",
                DefaultExtension = "pdf",
                FileTypeChoices =
                [
                    new FilePickerFileType("PDF files") { Patterns = ["*.pdf"] }
                ]
            });

            return pdfFile?.Path.LocalPath;
        }

        #endregion

        #region Dialog helpers


        private async Task<bool> ShowConfirmAsync(string message, string title)
        {
            // Starts as false, so closing the dialog through its window frame without pressing
            // either button counts as No.
            var result = false;
            var dialog = MakeDialog(title);

            var yesBtn = new Button { Content = "Yes", Padding = new Thickness(16, 6), Margin = new Thickness(0, 0, 8, 0) };
            var noBtn = new Button { Content = "No", Padding = new Thickness(16, 6) };
            // Each handler stores the answer before closing, because the result is read only after
            // ShowDialog completes.
            yesBtn.Click += (_, _) => { result = true; dialog.Close(); };
            noBtn.Click += (_, _) => { result = false; dialog.Close(); };

            // The buttons sit right-aligned under the message, and the 8-pixel right margin on Yes
            // separates it from No.
            dialog.Content = DialogContent(message, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { yesBtn, noBtn }
            });

            await dialog.ShowDialog(this);
            return result;
        }

        private async Task ShowMessageAsync(string message, string title)
        {
            var dialog = MakeDialog(title);
            var okBtn = new Button { Content = "OK", Padding = new Thickness(16, 6) };
            okBtn.Click += (_, _) => dialog.Close();

            dialog.Content = DialogContent(message, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { okBtn }
            });

            // Completes only once OK or the window frame closes the dialog.
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// The width follows the content but stays between 360 and 560. CenterOwner places the
        /// dialog relative to the window passed to ShowDialog, which is this view.
        /// </summary>
        private static Window MakeDialog(string title) => new()
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 360,
            MaxWidth = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White,
        };

        private static StackPanel DialogContent(string message, Control buttons) => new()
        {
            Margin = new Thickness(24),
            Spacing = 20,
            Children =
        {
            new TextBlock
            {
                // A MaxWidth of 500 plus the 24 margin on each side gives 548, under the dialog's
                // 560 maximum, so long messages wrap inside the window.
                Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 500
            },
            buttons
        }
        };

        #endregion
    }
}
