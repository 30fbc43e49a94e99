/*
 * Lets a user rotate an image file by quarter turns and a fine angle, mark a crop rectangle over a
 * scaled preview, and write the result back over the same file. Each rotation change reloads the
 * file from disk, applies the current rotation, swaps in a new preview bitmap, then resets the
 * crop rectangle to cover the whole displayed image. Pointer handlers either draw a new rectangle
 * from the press point or resize it from a corner handle, with positions clamped to the image's
 * letterboxed area. Apply reloads and rotates again, maps the on-screen rectangle to pixels,
 * crops, saves, and reports the outcome through Saved and Error.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;

namespace HeroscapeCardManager.Views;

public partial class CropDialog : Window
{
    private readonly string _imagePath;
    /// <summary>
    /// Kept at 0, 90, 180 or 270 by Rotate, which are the values ApplyRotation turns into quarter
    /// turns.
    /// </summary>
    private int _rotateDegrees;
    private Image _previewImage = null!;
    private Canvas _cropCanvas = null!;
    private Rectangle _cropRect = null!;
    private Rectangle _handleTL = null!;
    private Rectangle _handleTR = null!;
    private Rectangle _handleBL = null!;
    private Rectangle _handleBR = null!;
    private bool _isDragging;
    /// <summary>
    /// Clamped press point that stays fixed as one corner while a new rectangle is drawn.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Null while drawing a new rectangle; otherwise "TL", "TR", "BL" or "BR" names the corner
    /// being dragged.
    /// </summary>
    private string? _activeHandle;
    /// <summary>
    /// Size of the rotated image from the last successful preview; zero until then, which makes
    /// GetImageDisplayRect fall back to the whole canvas.
    /// </summary>
    private int _imgPixelW;
    private int _imgPixelH;
    private double _fineRotate;

    /// <summary>
    /// Handles are centred on the rectangle's corners by shifting them back by half this size.
    /// </summary>
    private const double HandleSize = 12;
    /// <summary>
    /// Set only after the rotated or cropped image has been written to the file.
    /// </summary>
    public bool Saved { get; private set; }
    public string? Error { get; private set; }

    public CropDialog(string imagePath)
    {
        InitializeComponent();
        _imagePath = imagePath;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        _previewImage = this.FindControl<Image>("PreviewImage")!;
        _cropCanvas   = this.FindControl<Canvas>("CropCanvas")!;
        _cropRect     = this.FindControl<Rectangle>("CropRect")!;
        _handleTL     = this.FindControl<Rectangle>("HandleTL")!;
        _handleTR     = this.FindControl<Rectangle>("HandleTR")!;
        _handleBL     = this.FindControl<Rectangle>("HandleBL")!;
        _handleBR     = this.FindControl<Rectangle>("HandleBR")!;

        _handleTL.Cursor = new Cursor(StandardCursorType.TopLeftCorner);
        _handleBR.Cursor = new Cursor(StandardCursorType.BottomRightCorner);
        _handleTR.Cursor = new Cursor(StandardCursorType.TopRightCorner);
        _handleBL.Cursor = new Cursor(StandardCursorType.BottomLeftCorner);
        // StartHandleDrag marks the press handled, so a press that bubbles up from a handle does
        // not also reach the canvas handler and reset _dragStart.
        _handleTL.PointerPressed += (s, e) => StartHandleDrag(e, "TL");
        _handleTR.PointerPressed += (s, e) => StartHandleDrag(e, "TR");
        _handleBL.PointerPressed += (s, e) => StartHandleDrag(e, "BL");
        _handleBR.PointerPressed += (s, e) => StartHandleDrag(e, "BR");

        this.FindControl<Button>("BtnRotateLeft")!.Click  += (_, _) => Rotate(-90);
        this.FindControl<Button>("BtnRotateRight")!.Click += (_, _) => Rotate(90);
        this.FindControl<Button>("BtnResetCrop")!.Click   += (_, _) => ResetCropRect();
        this.FindControl<Button>("BtnApply")!.Click       += (_, _) => Apply();
        this.FindControl<Button>("BtnCancel")!.Click      += (_, _) => Close();

        _cropCanvas.PointerPressed  += OnPointerPressed;
        _cropCanvas.PointerMoved    += OnPointerMoved;
        _cropCanvas.PointerReleased += OnPointerReleased;

        var slider = this.FindControl<Slider>("FineRotateSlider")!;
        var label  = this.FindControl<TextBlock>("FineRotateLabel")!;
        // Every slider change reloads and re-encodes the whole file; the label shows the rounded
        // angle, so 12.6 reads "13°".
        slider.PropertyChanged += (_, ev) =>
        {
            if (ev.Property == Slider.ValueProperty)
            {
                _fineRotate = slider.Value;
                label.Text  = $"{Math.Round(_fineRotate)}°";
                LoadPreview();
            }
        };

        LoadPreview();
    }
    private void Rotate(int degrees)
    {
        // Adding 360 keeps the remainder non-negative: from 0, a left turn gives (0 - 90 + 360) %
        // 360 = 270, and from 270 a right turn gives 720 % 360 = 0.
        _rotateDegrees = (_rotateDegrees + degrees + 360) % 360;
        LoadPreview();
    }

    private void LoadPreview()
    {
        // Any load, rotate or encode failure records the message and closes the dialog, skipping
        // the crop reset.
        try
        {
            // Starting from the file each time means rotations never stack; the total angle is
            // always applied once to the stored image.
            using var original = SixLabors.ImageSharp.Image.Load(_imagePath);
            ApplyRotation(original);
            // Read after rotation, so a quarter turn swaps width and height and the display
            // rectangle matches the rotated preview.
            _imgPixelW = original.Width;
            _imgPixelH = original.Height;
            using var ms = new MemoryStream();
            original.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            ms.Position = 0;
            // The old bitmap is disposed only after the new one is assigned, so the control never
            // holds a disposed bitmap.
            var previous = _previewImage.Source as IDisposable;
            _previewImage.Source = new Bitmap(ms);
            previous?.Dispose();
        }
        catch (Exception ex) { Error = ex.Message; Close(); return; }

        // Deferred to background priority so higher-priority UI work, such as layout with the new
        // image, runs before canvas bounds are read.
        Dispatcher.UIThread.Post(ResetCropRect, DispatcherPriority.Background);
    }
    /// <summary>
    /// Fits the image inside the canvas, keeping its aspect ratio, and centres it: a 400x300 canvas
    /// with an 800x400 image gives scale 0.5, a 400x200 area, left 0 and top 50.
    /// </summary>
    private Rect GetImageDisplayRect()
    {
        double canvasW = _cropCanvas.Bounds.Width;
        double canvasH = _cropCanvas.Bounds.Height;

        if (canvasW <= 0 || canvasH <= 0 || _imgPixelW <= 0 || _imgPixelH <= 0)
            return new Rect(0, 0, canvasW, canvasH);

        double scale = Math.Min(canvasW / _imgPixelW, canvasH / _imgPixelH);
        double dispW = _imgPixelW * scale;
        double dispH = _imgPixelH * scale;
        double left  = (canvasW - dispW) / 2;
        double top   = (canvasH - dispH) / 2;

        return new Rect(left, top, dispW, dispH);
    }

    private void ResetCropRect()
    {
        var img = GetImageDisplayRect();
        Canvas.SetLeft(_cropRect, img.X);
        Canvas.SetTop(_cropRect,  img.Y);
        _cropRect.Width  = img.Width;
        _cropRect.Height = img.Height;
        PositionHandles();
    }

    private void PositionHandles()
    {
        double left = Canvas.GetLeft(_cropRect);
        double top  = Canvas.GetTop(_cropRect);
        double w    = _cropRect.Width;
        double h    = _cropRect.Height;
        double half = HandleSize / 2;

        // A zero-size rectangle, as after a click with no movement, hides all four handles.
        bool visible = w > 0 && h > 0;
        _handleTL.IsVisible = _handleTR.IsVisible =
        _handleBL.IsVisible = _handleBR.IsVisible = visible;
        if (!visible) return;

        Canvas.SetLeft(_handleTL, left - half);
        Canvas.SetTop(_handleTL,  top  - half);
        Canvas.SetLeft(_handleTR, left + w - half);
        Canvas.SetTop(_handleTR,  top  - half);
        Canvas.SetLeft(_handleBL, left - half);
        Canvas.SetTop(_handleBL,  top  + h - half);
        Canvas.SetLeft(_handleBR, left + w - half);
        Canvas.SetTop(_handleBR,  top  + h - half);
    }

    /// <summary>
    /// Limits a point to the displayed image, so with the area above, (450, 20) becomes (400, 50).
    /// </summary>
    private Point ClampToImageRect(Point p)
    {
        var r = GetImageDisplayRect();
        double cx = Math.Max(r.Left,  Math.Min(r.Right,  p.X));
        double cy = Math.Max(r.Top,   Math.Min(r.Bottom, p.Y));
        return new Point(cx, cy);
    }
    private void StartHandleDrag(PointerPressedEventArgs e, string handle)
    {
        // Only the left button starts a resize; other buttons fall through.
        if (!e.GetCurrentPoint(_cropCanvas).Properties.IsLeftButtonPressed) return;
        _activeHandle = handle;
        _isDragging   = true;
        e.Pointer.Capture(_cropCanvas);
        e.Handled = true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_cropCanvas).Properties.IsLeftButtonPressed) return;
        _dragStart  = ClampToImageRect(e.GetPosition(_cropCanvas));
        _isDragging = true;
        e.Pointer.Capture(_cropCanvas);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging) return;
        var pos = ClampToImageRect(e.GetPosition(_cropCanvas));
        if (_activeHandle != null) ResizeByHandle(pos);
        else                       UpdateCropRect(_dragStart, pos);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDragging) return;
        var pos = ClampToImageRect(e.GetPosition(_cropCanvas));
        if (_activeHandle != null) ResizeByHandle(pos);
        else if (pos != _dragStart) UpdateCropRect(_dragStart, pos);
        _isDragging   = false;
        _activeHandle = null;
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Works for any two opposite corners, taking the smaller coordinates as the top-left and the
    /// differences as the size.
    /// </summary>
    private void UpdateCropRect(Point a, Point b)
    {
        double x = Math.Min(a.X, b.X);
        double y = Math.Min(a.Y, b.Y);
        double w = Math.Abs(a.X - b.X);
        double h = Math.Abs(a.Y - b.Y);
        Canvas.SetLeft(_cropRect, x);
        Canvas.SetTop(_cropRect,  y);
        _cropRect.Width  = w;
        _cropRect.Height = h;
        PositionHandles();
    }

    private void ResizeByHandle(Point p)
    {
        double left   = Canvas.GetLeft(_cropRect);
        double top    = Canvas.GetTop(_cropRect);
        double right  = left + _cropRect.Width;
        double bottom = top + _cropRect.Height;

        // The corner opposite the dragged handle stays fixed; dragging past it flips the rectangle
        // because UpdateCropRect normalises the corners.
        Point anchor = _activeHandle switch
        {
            "TL" => new Point(right, bottom),
            "TR" => new Point(left, bottom),
            "BL" => new Point(right, top),
            _    => new Point(left, top),
        };
        UpdateCropRect(anchor, p);
    }

    private void Apply()
    {
        try
        {
            using var original = SixLabors.ImageSharp.Image.Load(_imagePath);
            ApplyRotation(original);

            // Matches the preview because both load the same file and apply the same rotation, so
            // _imgPixelW and _imgPixelH equal the image size here.
            var displayRect = GetImageDisplayRect();

            // With no laid-out canvas the rotated image is saved without a crop.
            if (displayRect.Width > 0 && displayRect.Height > 0)
            {
                // An 800-pixel-wide image shown 400 wide gives scaleX 2, so a rectangle starting
                // 100 units into the display area begins at pixel 200.
                double scaleX = (double)original.Width  / displayRect.Width;
                double scaleY = (double)original.Height / displayRect.Height;
                double rawX = Canvas.GetLeft(_cropRect) - displayRect.X;
                double rawY = Canvas.GetTop(_cropRect)  - displayRect.Y;

                int cropX = (int)Math.Round(rawX * scaleX);
                int cropY = (int)Math.Round(rawY * scaleY);
                int cropW = (int)Math.Round(_cropRect.Width  * scaleX);
                int cropH = (int)Math.Round(_cropRect.Height * scaleY);

                // Rounding can push edges past the image; these clamps keep the crop inside it and
                // at least one pixel in each direction.
                cropX = Math.Max(0, Math.Min(cropX, original.Width  - 1));
                cropY = Math.Max(0, Math.Min(cropY, original.Height - 1));
                cropW = Math.Max(1, Math.Min(cropW, original.Width  - cropX));
                cropH = Math.Max(1, Math.Min(cropH, original.Height - cropY));

                original.Mutate(x => x.Crop(new SixLabors.ImageSharp.Rectangle(cropX, cropY, cropW, cropH)));
            }

            // The image is already decoded into memory, so truncating and overwriting the source
            // file is possible here.
            using var fs = new FileStream(_imagePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            original.Save(fs, ResolveEncoder(_imagePath));
            Saved = true;
        }
        catch (Exception ex) { Error = ex.Message; }
        // Runs after both success and failure; callers check Saved and Error.
        Close();
    }

    /// <summary>
    /// Any other extension, including none, is written as PNG under the existing path.
    /// </summary>
    private static IImageEncoder ResolveEncoder(string path)
        => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder(),
            ".bmp"            => new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder(),
            ".gif"            => new SixLabors.ImageSharp.Formats.Gif.GifEncoder(),
            _                 => new SixLabors.ImageSharp.Formats.Png.PngEncoder(),
        };

    private void ApplyRotation(SixLabors.ImageSharp.Image img)
    {
        var mode = _rotateDegrees switch
        {
            90  => RotateMode.Rotate90,
            180 => RotateMode.Rotate180,
            270 => RotateMode.Rotate270,
            _   => RotateMode.None,
        };
        // Quarter turns are applied first, then the fine angle on top of them.
        if (mode != RotateMode.None) img.Mutate(x => x.Rotate(mode));
        // Angles within 0.01 degrees of zero are skipped, so a centred slider leaves the image
        // unchanged.
        if (Math.Abs(_fineRotate) > 0.01)
            img.Mutate(x => x.Rotate((float)_fineRotate));
    }
}
