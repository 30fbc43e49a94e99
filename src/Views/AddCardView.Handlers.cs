/*
 * Code-behind for the add-card window. On load it hands the view model delegates for closing,
 * picking files, confirming, showing messages and prompting for a new set, then attaches the crop
 * and scan click handlers. Every scan goes through RunScan, which sets the view model's scanning
 * flag and status around the OCR call and applies any result it returns. Picking a PDF renders one
 * page to a temporary JPEG first, and asks which page when there are several. The page and
 * confirmation dialogs are built in code from MakeDialog and DialogContent, and each reads its
 * answer from a local that its button handlers set before the modal closes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;

namespace HeroscapeCardManager.Views
{
    public partial class AddCardView : Window
    {
        /// <summary>
        /// Casts DataContext on every access, so it assumes an AddCardViewModel has been assigned.
        /// Any other DataContext type throws on the cast.
        /// </summary>
        private AddCardViewModel Vm => (AddCardViewModel)DataContext!;

        /// <summary>
        /// Runs after the window has loaded, when the controls named in markup can be found with
        /// FindControl.
        /// </summary>
        protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Wire up view-level actions that the VM cannot access directly.
            Vm.RequestClose    = Close;
            Vm.OpenFileAsync   = ShowImagePickerAsync;
            Vm.ConfirmAsync    = ShowConfirmAsync;
            Vm.ShowMessage     = ShowMessageAsync;
            // Shows the new-set dialog modally and returns its Saved flag together with the
            // entered fields. The fields are read after the dialog closes, whether or not it was
            // saved.
            Vm.PromptNewSet = async (string setName) =>
            {
                var dlg = new NewSetDialog(setName);
                await dlg.ShowDialog(this);
                return (dlg.Saved, dlg.ResultLabel, dlg.ResultReleaseDate, dlg.ResultWaveNumber, dlg.ResultSortOrder);
            };

            // The null-forgiving operator means a control missing from the markup throws when
            // Click is subscribed.
            var cropBtn = this.FindControl<Button>("BtnCropImage")!;
            cropBtn.Click += async (_, _) =>
            {
                // With no image selected there is nothing to crop, so the click is ignored.
                if (string.IsNullOrEmpty(Vm.ImagePath)) return;
                var crop = new CropDialog(Vm.ImagePath);
                await crop.ShowDialog(this);
                // The view model reloads the image only after a save, so it re-reads the edited
                // file. A cancel that set no error does nothing.
                if (crop.Saved) Vm.ReloadCurrentImage();
                else if (crop.Error != null) await ShowMessageAsync($"The image could not be edited: {crop.Error}", "Edit Image");
            };

            // Scan buttons
            var btnScanFree = this.FindControl<Button>("BtnScanFree")!;
            btnScanFree.Click += BtnScanFree_Click;

            var btnScanClaude = this.FindControl<Button>("BtnScanClaude")!;
            btnScanClaude.Click += BtnScanClaude_Click;

            var btnScanOwnKey = this.FindControl<Button>("BtnScanOwnKey")!;
            btnScanOwnKey.Click += BtnScanOwnKey_Click;

            var btnSetOwnKey = this.FindControl<Button>("BtnSetOwnKey")!;
            btnSetOwnKey.Click += BtnSetOwnKey_Click;

            // Hides the own-key scan button until a user key is stored.
            UpdateOwnKeyButtonVisibility();

            // Catches Click events from any button inside the window as they bubble up, as well as
            // from the ones handled individually above.
            AddHandler(Button.ClickEvent, OnBondButtonClick, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Ensure stat input textboxes commit when Enter is pressed.
            AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnAnyKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Only Enter pressed in a TextBox with the stat-input class is intercepted. Other keys
        /// pass through untouched.
        /// </summary>
        private void OnAnyKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Commit / move focus away so the ViewModel always has the latest value before the card is built.
            if (e.Key == Avalonia.Input.Key.Enter && e.Source is TextBox tb && tb.Classes.Contains("stat-input"))
            {
                // Clear focus on the top level (commits the two-way TextBox binding to the VM)
                TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
                // Marking the event handled stops Enter from travelling on to the TextBox or to
                // later handlers.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Called on load and again after the key dialog closes, so the button's visibility tracks
        /// whether a key is stored.
        /// </summary>
        private void UpdateOwnKeyButtonVisibility()
        {
            var btn = this.FindControl<Button>("BtnScanOwnKey");
            if (btn != null)
                btn.IsVisible = AppSettings.HasUserKey();
        }

        /// <summary>
        /// These handlers are async void because they are event handlers. Scan errors are caught
        /// and reported inside RunScan.
        /// </summary>
        private async void BtnScanFree_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The free scan passes the "gemini" provider with no user key.
            await RunScan("gemini", null);
        }

        private async void BtnScanClaude_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The scan runs only if the user confirms. Cancel, or closing the dialog from its
            // title bar, returns false.
            var proceed = await ShowCustomConfirmAsync(
                "Claude scanning is premium and every scan costs the developer money. If you find this app useful, a small donation helps keep it available.\n\nProceed with Claude scan?\n\n(You can donate any time using the ♥ Donate button on the main toolbar.)",
                "Claude Scanning Uses My API Budget",
                "Proceed with Scan",
                "Cancel");
            if (!proceed) return;
            await RunScan("claude", null);
        }

        private async void BtnScanOwnKey_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Settings are loaded on every click, so a key saved through the key dialog is picked
            // up straight away.
            var settings = AppSettings.Load();
            // A key that is empty or only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(settings.UserApiKey))
            {
                // ShowMessage is an optional delegate, so it is null-checked before use here and
                // throughout.
                if (Vm.ShowMessage != null)
                    await Vm.ShowMessage("No API key saved. Use 'Use my own API key…' to add one.", "No Key");
                return;
            }
            // The stored provider is sent together with the stored key.
            await RunScan(settings.UserProvider, settings.UserApiKey);
        }

        private async void BtnSetOwnKey_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var dlg = new ApiKeyDialog();
            await dlg.ShowDialog(this);
            // Refreshes the button after the dialog closes, whether the key was saved or the
            // dialog was cancelled.
            UpdateOwnKeyButtonVisibility();
        }

        /// <summary>
        /// IsScanning is set before the await and cleared in finally, so the flag resets after both
        /// success and failure. A null result leaves the fields unchanged but still reports
        /// completion.
        /// </summary>
        private async System.Threading.Tasks.Task RunScan(string provider, string? userKey)
        {
            try
            {
                Vm.IsScanning = true;
                Vm.ScanStatus = $"Scanning the card with {provider}…";
                var result = await OcrService.ScanWithAiAsync(Vm.ImagePath, provider, userKey);
                if (result != null)
                    Vm.ApplyOcrResult(result);
                Vm.ScanStatus = "Scan complete.";
                if (Vm.ShowMessage != null)
                    await Vm.ShowMessage("Scan complete. Review the fields and adjust if needed before saving.", "Scan Complete");
            }
            catch (Exception ex)
            {
                // The user sees the exception's Message text.
                Vm.ScanStatus = "Scan failed.";
                if (Vm.ShowMessage != null)
                    await Vm.ShowMessage("Scan failed: " + ex.Message, "Scan Error");
            }
            finally
            {
                Vm.IsScanning = false;
            }
        }

        /// <summary>
        /// Returns null when the picker is cancelled. For a PDF it returns the path of the
        /// temporary JPEG, or null if the conversion was cancelled or failed.
        /// </summary>
        private async System.Threading.Tasks.Task<string?> ShowImagePickerAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Card Image or PDF",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Card images & PDFs")
                    {
                        Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tiff", "*.tif", "*.pdf" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            // A cancelled picker returns an empty list.
            if (files.Count == 0) return null;

            // LocalPath turns the picked file's URI into a file-system path.
            var path = files[0].Path.LocalPath;

            // If it's a PDF, quietly convert it in the background before loading.
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return await ConvertPdfToJpegAsync(path);

            return path;
        }

        /// <summary>
        /// Quietly converts a page of a PDF to a temp JPEG via PDFtoImage.
        /// Returns the temp file path on success, or null on failure.
        /// </summary>
        private async Task<string?> ConvertPdfToJpegAsync(string pdfPath)
        {
            try
            {
                // Get page count first
                int pageCount = await Task.Run(() =>
                {
                    using var streamForCount = System.IO.File.OpenRead(pdfPath);
                    return PDFtoImage.Conversion.GetPageCount(streamForCount);
                });

                // A single-page PDF skips the page dialog and uses index 0.
                int pageIndex = 0;
                if (pageCount > 1)
                {
                    var chosen = await SelectPdfPageAsync(pageCount);
                    // Cancelling the page choice ends the import and returns null, the same as a
                    // cancelled pick.
                    if (chosen == null) return null;
                    pageIndex = chosen.Value;
                }

                // The "N" GUID format gives 32 hex digits with no hyphens, so each import gets its
                // own file name. The temp file is not deleted here.
                var outputPath = Path.Combine(Path.GetTempPath(), $"hsm_pdfimport_{Guid.NewGuid():N}.jpg");

                await Task.Run(() =>
                {
                    using var stream = System.IO.File.OpenRead(pdfPath);
                    using var fs = System.IO.File.OpenWrite(outputPath);
                    using var bitmap = PDFtoImage.Conversion.ToImage(stream, page: pageIndex);
                    // Encodes the page as JPEG at quality 90 on a 0–100 scale.
                    using var skData = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
                    skData.SaveTo(fs);
                });

                if (Vm.ShowMessage != null)
                    await Vm.ShowMessage($"PDF converted to JPEG.", "PDF Import");

                return outputPath;
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable PDF or a write error, is shown to the user
                // and returns null.
                if (Vm.ShowMessage != null)
                    await Vm.ShowMessage($"PDF conversion failed: {ex.Message}", "Error");
                return null;
            }
        }



        /// <summary>
        /// Shows a dialog asking the user to pick a 1-based page number from a multi-page PDF.
        /// Returns the 0-based page index, or null if cancelled.
        /// </summary>
        private async Task<int?> SelectPdfPageAsync(int pageCount)
        {
            // The spinner limits input to 1 through pageCount. Its Value is a nullable decimal.
            var numeric = new NumericUpDown
            {
                Minimum = 1,
                Maximum = pageCount,
                Value = 1,
                FormatString = "0",
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var okBtn = new Button { Content = "Convert", Width = 100, Height = 34 };
            var cancelBtn = new Button { Content = "Cancel", Width = 100, Height = 34 };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10,
                Children = { okBtn, cancelBtn }
            };

            var dialog = MakeDialog("Select PDF Page");
            dialog.MinWidth = 320;
            dialog.MaxWidth = 400;
            // This method is reached only when there are two or more pages. For 2 pages the prompt
            // reads "(1 or 2)"; for 5 pages it reads "(1–5)".
            dialog.Content = DialogContent(pageCount > 2
                ? $"This PDF has {pageCount} pages. Choose which page to convert (1–{pageCount}):"
                : $"This PDF has {pageCount} pages. Choose which page to convert (1 or 2):",
                new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { numeric, buttons }
                });

            // Stays null if the dialog is closed any way other than the Convert button.
            int? result = null;
            // Converts the 1-based choice to a 0-based index, so page 3 becomes index 2. An empty
            // spinner falls back to page 1, which is index 0.
            okBtn.Click     += (_, _) => { result = (int)(numeric.Value ?? 1) - 1; dialog.Close(); };
            cancelBtn.Click += (_, _) => dialog.Close();

            // Shows the dialog modally with this window as owner. Result is read only after the
            // dialog closes.
            await dialog.ShowDialog(this);
            return result;
        }

        /// <summary>
        /// A Yes/No wrapper that the view model uses as its ConfirmAsync.
        /// </summary>
        private async Task<bool> ShowConfirmAsync(string message, string title)
        {
            return await ShowCustomConfirmAsync(message, title, "Yes", "No");
        }

        private async Task<bool> ShowCustomConfirmAsync(string message, string title, string confirmLabel, string cancelLabel)
        {
            // Stays false if the dialog is closed from its title bar.
            bool result = false;

            var yesBtn = new Button { Content = confirmLabel, Width = 140, Height = 34 };
            var noBtn  = new Button { Content = cancelLabel,  Width = 140, Height = 34 };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10,
                Children = { yesBtn, noBtn }
            };

            var dialog = MakeDialog(title);
            dialog.Content = DialogContent(message, buttons);

            yesBtn.Click += (_, _) => { result = true;  dialog.Close(); };
            noBtn.Click  += (_, _) => { result = false; dialog.Close(); };

            await dialog.ShowDialog(this);
            return result;
        }

        /// <summary>
        /// The shared dialog shell sizes to its content between 380 and 600 pixels wide, centres on
        /// its owner and cannot be resized. SelectPdfPageAsync narrows these limits afterwards.
        /// </summary>
        private static Window MakeDialog(string title) => new Window
        {
            Title                = title,
            SizeToContent        = SizeToContent.WidthAndHeight,
            MinWidth             = 380,
            MaxWidth             = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize            = false,
            Background           = Brushes.White
        };

        /// <summary>
        /// Stacks the message above the buttons. The 540 text width plus 24 of margin on each side
        /// gives 588, which fits inside the shell's 600 maximum width.
        /// </summary>
        private static StackPanel DialogContent(string message, Control buttons) => new StackPanel
        {
            Margin  = new Avalonia.Thickness(24),
            Spacing = 20,
            Children =
            {
                new TextBlock
                {
                    Text          = message,
                    TextWrapping  = Avalonia.Media.TextWrapping.Wrap,
                    MaxWidth      = 540
                },
                buttons
            }
        };
    }
}
