/*
 * Holds the print preview's rendered pages, zoom level and status text. Pages arrive one bitmap at
 * a time through AddPage. Each zoom step scales a fixed base width. ApplyZoom pushes the new width
 * to every existing page.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using ReactiveUI;

namespace HeroscapeCardManager.Views;

// Represents one printed page within the dialog — just the rendered image.
public sealed class PrintPageItem : ReactiveObject
{
    private double _displayWidth;

    public double DisplayWidth
    {
        get => _displayWidth;
        set => this.RaiseAndSetIfChanged(ref _displayWidth, value);
    }

    public Bitmap Bitmap { get; }

    public PrintPageItem(Bitmap bitmap, double displayWidth)
    {
        Bitmap       = bitmap;
        _displayWidth = displayWidth;
    }
}

// All state that drives the dialog's pages and toolbar.
public sealed class PrintPreviewViewModel : ReactiveObject
{
    public ObservableCollection<PrintPageItem> Pages { get; } = new();

    // ── Zoom ──────────────────────────────────────────────────────────────────

    private static readonly int[] ZoomSteps = { 25, 50, 75, 100, 125, 150, 200, 250, 300 };
    private int _zoomIndex = 3; // default 100%
    private const double BaseWidth = 620.0;

    public string ZoomText => $"{ZoomSteps[_zoomIndex]}%";
    /// <summary>
    /// Example: at the default index 3 (100%) the width is 620; at 150% it is 930.
    /// </summary>
    public double PageWidth => BaseWidth * ZoomSteps[_zoomIndex] / 100.0;

    public void ZoomIn()
    {
        // The index stays within ZoomSteps, so zooming at either end does nothing.
        if (_zoomIndex < ZoomSteps.Length - 1) { _zoomIndex++; ApplyZoom(); }
    }

    public void ZoomOut()
    {
        if (_zoomIndex > 0) { _zoomIndex--; ApplyZoom(); }
    }

    private void ApplyZoom()
    {
        double w = PageWidth;
        foreach (var page in Pages)
            page.DisplayWidth = w;
        // ZoomText and PageWidth are computed and have no setter, so bindings only update when
        // they are raised by hand here.
        this.RaisePropertyChanged(nameof(ZoomText));
        this.RaisePropertyChanged(nameof(PageWidth));
    }

    // ── Status ────────────────────────────────────────────────────────────────

    private string _statusText = "Loading…";
    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public void AddPage(Bitmap bitmap)
    {
        // Each new page starts at the current zoom width, so pages added after a zoom change match
        // the others.
        Pages.Add(new PrintPageItem(bitmap, PageWidth));
        StatusText = Pages.Count == 1 ? "Page 1 of 1" : $"Page 1 of {Pages.Count}";
    }

    public void UpdateStatus(int currentPage)
    {
        // With no pages, the status is left unchanged, so "Loading…" stays.
        if (Pages.Count > 0) StatusText = $"Page {currentPage} of {Pages.Count}";
    }
}
