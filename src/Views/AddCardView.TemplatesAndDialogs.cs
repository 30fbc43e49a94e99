/*
 * Builds the item templates for the bond list, renders PDF pages off the UI thread, and shows
 * modal dialogs for picking a page, confirming and informing. Both templates create buttons bound
 * to the data item itself and register them by name, and OnBondButtonClick uses that name and the
 * Tag to choose which Vm command to run. The PDF helpers run PDFtoImage on a thread-pool thread,
 * and ShowPagePickerAsync returns a zero-based page index. Each dialog comes from MakeDialog,
 * waits until it is closed, and reports a result captured in a local variable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PDFtoImage;
using HeroscapeCardManager.Converters;

namespace HeroscapeCardManager.Views;

public partial class AddCardView : Window
{
    // -----------------------------------------------------------------------
    // Resources and item templates
    // -----------------------------------------------------------------------

    private static readonly IntStringConverter IntConverter = new();

    /// <summary>
    /// Content and Tag both use a path-less Binding, so the button shows the item and carries it
    /// for OnBondButtonClick to read.
    /// </summary>
    public static readonly FuncDataTemplate<object> AddBondTemplate = new((_, scope) =>
    {
        var button = new Button
        {
            Name = "BtnAddBond",
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ContentControl.ContentProperty] = new Binding(),
            [!Control.TagProperty] = new Binding(),
        };
        button.Classes.Add("add-btn");
        // Registering the name in the template scope keeps BtnAddBond findable, and
        // OnBondButtonClick dispatches on this same Name.
        scope.Register("BtnAddBond", button);
        return button;
    });

    /// <summary>
    /// The text takes the remaining width (*), and the remove button is sized Auto at the right;
    /// the button's Tag holds the item so the handler knows which bond to remove.
    /// </summary>
    public static readonly FuncDataTemplate<object> BondRowTemplate = new((_, scope) =>
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            [!TextBlock.TextProperty] = new Binding(),
        };
        Grid.SetColumn(text, 0);

        var removeBtn = new Button
        {
            Name = "BtnRemoveBond",
            Content = "✕",
            [!Control.TagProperty] = new Binding(),
        };
        removeBtn.Classes.Add("remove-btn");
        Grid.SetColumn(removeBtn, 1);
        scope.Register("BtnRemoveBond", removeBtn);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 0),
            Children = { text, removeBtn },
        };
    });

    // -----------------------------------------------------------------------
    // PDF page count helper
    // -----------------------------------------------------------------------

    public async Task<int> GetPdfPageCountAsync(string pdfPath)
    {
        return await Task.Run(() =>
        {
            // The stream is opened and disposed inside the background lambda, so the file is
            // released before the count is returned.
            using var stream = File.OpenRead(pdfPath);
            return Conversion.GetPageCount(stream);
        });
    }

    // -----------------------------------------------------------------------
    // Render a specific PDF page to a temp JPEG
    // -----------------------------------------------------------------------

    public async Task<string> GetPdfPageAsImageAsync(string pdfPath, int pageIndex)
    {
        // Each call creates a new, uniquely named temp directory, so repeated renders never
        // overwrite each other's page.jpg; nothing here deletes it, so the returned path stays
        // valid for the caller.
        var tempDir    = Directory.CreateTempSubdirectory("heroscape-pdf-").FullName;
        var outputPath = Path.Combine(tempDir, "page.jpg");

        await Task.Run(() =>
        {
            using var stream = File.OpenRead(pdfPath);
            // The page is rendered at 300 DPI and then JPEG-encoded at quality 92 on a 0–100
            // scale, which trades some file size for sharper card text.
            using var bitmap = Conversion.ToImage(stream, pageIndex, options: new PDFtoImage.RenderOptions { Dpi = 300 });
            using var file   = File.Create(outputPath);
            bitmap.Encode(file, SkiaSharp.SKEncodedImageFormat.Jpeg, 92);
        });

        return outputPath;
    }

    // -----------------------------------------------------------------------
    // OnBondButtonClick
    // -----------------------------------------------------------------------

    private async void OnBondButtonClick(
        object? sender, RoutedEventArgs e)
    {
        // e.Source is the button that was actually clicked inside the template; clicks from
        // anything other than a Button are ignored.
        if (e.Source is not Button btn) return;
        switch (btn.Name)
        {
            // The when-guard skips null or blank tags, so an empty item never reaches the command;
            // the returned observable is subscribed so the command actually runs.
            case "BtnAddBond" when btn.Tag is { } t && !string.IsNullOrWhiteSpace(t.ToString()):
                Vm.AddBondCommand.Execute(t.ToString()!).Subscribe();
                break;
            case "BtnRemoveBond" when btn.Tag is { } t && !string.IsNullOrWhiteSpace(t.ToString()):
                Vm.RemoveBondCommand.Execute(t.ToString()!).Subscribe();
                break;
        }
    }

    private async Task<int?> ShowPagePickerAsync(int pageCount)
    {
        var dialog  = MakeDialog("Select PDF Page");
        var pageBox = new TextBox { Text = "1", Width = 60, TextAlignment = TextAlignment.Center };
        int? result = null;

        var okBtn     = new Button { Content = "OK",     Width = 80, Margin = new Thickness(0,0,8,0) };
        var cancelBtn = new Button { Content = "Cancel", Width = 80 };

        okBtn.Click += async (_, _) =>
        {
            // Only 1..pageCount is accepted; for example, "3" with 5 pages stores index 2. Other
            // input shows a message and returns without closing, so the picker stays open and
            // result stays null.
            if (int.TryParse(pageBox.Text?.Trim(), out var p) && p >= 1 && p <= pageCount)
                result = p - 1;
            else
                { await ShowMessageAsync($"Enter a page number between 1 and {pageCount}.", "Invalid Page"); return; }
            dialog.Close();
        };
        cancelBtn.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 16,
            Children =
            {
                new TextBlock { Text = $"This PDF has {pageCount} pages. Which page contains the card?",
                                TextWrapping = TextWrapping.Wrap, MaxWidth = 540 },
                pageBox,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                 Children = { okBtn, cancelBtn } },
            },
        };

        await dialog.ShowDialog(this);
        // A null result means the picker was cancelled or closed without a valid OK.
        return result;
    }

    // -----------------------------------------------------------------------
    // Custom dialog helpers
    // -----------------------------------------------------------------------

    private async Task<bool> ShowConfirmAsync(string message, string title = "", string confirmLabel = "Yes", string cancelLabel = "No")
    {
        var dialog  = MakeDialog(title);
        // The result starts false, so closing the window any way other than the confirm button
        // counts as No.
        bool result = false;

        var yesBtn = new Button { Content = confirmLabel, Padding = new Thickness(16,6), Margin = new Thickness(0,0,8,0) };
        var noBtn  = new Button { Content = cancelLabel,  Padding = new Thickness(16,6) };

        // The result is set before Close so it is in place when ShowDialog resumes the awaiting
        // caller.
        yesBtn.Click += (_, _) => { result = true;  dialog.Close(); };
        noBtn.Click  += (_, _) => { result = false; dialog.Close(); };

        dialog.Content = DialogContent(message, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { yesBtn, noBtn },
        });

        await dialog.ShowDialog(this);
        return result;
    }

    private async Task ShowMessageAsync(string message, string title = "")
    {
        var dialog = MakeDialog(title);
        var okBtn  = new Button { Content = "OK", Width = 80 };

        okBtn.Click += (_, _) => dialog.Close();

        dialog.Content = DialogContent(message, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { okBtn },
        });

        // This completes only after OK is pressed or the window is closed.
        await dialog.ShowDialog(this);
    }
}
