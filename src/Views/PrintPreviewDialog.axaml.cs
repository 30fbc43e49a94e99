/*
 * Shows a PDF as a scrollable list of page images and lets the user print it, save a copy or
 * cancel. When the window loads, it wires up the buttons and scroll tracking, then renders each
 * page at 96 DPI with PDFtoImage and SkiaSharp and adds it to the view model. The view model holds
 * the pages, zoom width and status text that every handler reads or updates. Printing and saving
 * leave the PDF on disk; only cancelling deletes it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PDFtoImage;
using SkiaSharp;

namespace HeroscapeCardManager.Views;

public partial class PrintPreviewDialog : Window
{
    private readonly string _pdfPath;
    private readonly PrintPreviewViewModel _vm;

    public PrintPreviewDialog(string pdfPath)
    {
        _pdfPath = pdfPath;
        _vm = new PrintPreviewViewModel();
        DataContext = _vm;
        InitializeComponent();
    }

    /// <summary>
    /// Handlers are attached here rather than in the constructor so the named controls from the
    /// loaded markup can be found; page loading then runs without blocking the window.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        this.FindControl<Button>("BtnPrint")!.Click += BtnPrint_Click;
        this.FindControl<Button>("BtnSavePdf")!.Click += BtnSavePdf_Click;
        this.FindControl<Button>("BtnCancel")!.Click += BtnCancel_Click;
        this.FindControl<Button>("BtnZoomIn")!.Click += (_, _) => _vm.ZoomIn();
        this.FindControl<Button>("BtnZoomOut")!.Click += (_, _) => _vm.ZoomOut();
        this.FindControl<ScrollViewer>("PageScrollViewer")!.ScrollChanged += OnScrollChanged;
        await LoadPagesAsync();
    }

    private async Task LoadPagesAsync()
    {
        // A failure on any page stops the loop, keeps the pages already added and reports the
        // error in the status text.
        try
        {
            int pageCount;
            // This stream is used only to count pages and is closed before rendering starts; each
            // page then opens its own stream inside its background task.
            using (var doc = System.IO.File.OpenRead(_pdfPath))
                pageCount = Conversion.GetPageCount(doc);

            for (int i = 0; i < pageCount; i++)
            {
                Avalonia.Media.Imaging.Bitmap? bmp = null;
                // Rendering and encoding run on the thread pool, and the await resumes on the UI
                // thread, so AddPage updates the view model there.
                await Task.Run(() =>
                {
                    using var doc = System.IO.File.OpenRead(_pdfPath);
                    using var skBmp = Conversion.ToImage(doc, Index.FromStart(i), options: new RenderOptions { Dpi = 96 });
                    using var ms = new System.IO.MemoryStream();
                    skBmp.Encode(ms, SKEncodedImageFormat.Png, 100);
                    // The stream is rewound so the Avalonia Bitmap reads the PNG from its first
                    // byte.
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    bmp = new Avalonia.Media.Imaging.Bitmap(ms);
                });
                _vm.AddPage(bmp!);
            }
        }
        catch (Exception ex) { _vm.StatusText = $"Error loading preview: {ex.Message}"; }
    }

    private void OnScrollChanged(object? sender, Avalonia.Controls.ScrollChangedEventArgs e)
    {
        if (_vm.Pages.Count == 0) return;
        var sv = (ScrollViewer)sender!;

        // Page height = PageWidth * 1.414 + separator (13px)
        double pageH = _vm.PageWidth * 1.414 + 13;
        // For example, with PageWidth 600 a page is 600 * 1.414 + 13 = 861.4 high, so a scroll
        // offset of 1800 gives 1800 / 861.4 = 2.09, which is page 3; the clamp keeps the result
        // between 1 and the page count.
        int page = (int)(sv.Offset.Y / pageH) + 1;
        _vm.UpdateStatus(System.Math.Clamp(page, 1, _vm.Pages.Count));
    }

    private void BtnPrint_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Use the Windows shell 'print' verb — sends the PDF to the default
                // PDF reader, which opens its print dialog.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = _pdfPath,
                    Verb            = "print",
                    UseShellExecute = true,
                    CreateNoWindow  = true,
                    WindowStyle     = System.Diagnostics.ProcessWindowStyle.Hidden
                });
            }
            else if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("lp", new[] { _pdfPath });
            else
                System.Diagnostics.Process.Start("lpr", new[] { _pdfPath });
        }
        catch (Exception ex) { _vm.StatusText = $"Print failed: {ex.Message}"; return; }
        // Reached only if starting the print process did not throw; on failure the dialog stays
        // open and shows the error.
        Close();
        // Do NOT delete _pdfPath — the reader needs the file to still exist.
    }

    private async void BtnSavePdf_Click(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title            = "Save Army as PDF",
            SuggestedFileName = "army.pdf",
            DefaultExtension  = "pdf",
            FileTypeChoices   = [new("PDF files") { Patterns = ["*.pdf"] }]
        });
        // A null file means the picker was dismissed, so the dialog stays open.
        if (file is null) return;
        // An existing target file is overwritten, and the source PDF is kept.
        try { System.IO.File.Copy(_pdfPath, file.Path.LocalPath, overwrite: true); }
        catch (Exception ex) { _vm.StatusText = $"Save failed: {ex.Message}"; return; }
        Close();
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        // Delete errors are ignored so that Cancel always closes the dialog.
        try { if (System.IO.File.Exists(_pdfPath)) System.IO.File.Delete(_pdfPath); }
        catch { /* ignore */ }
        Close();
    }
}
