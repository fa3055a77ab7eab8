/*
 * Shows one frozen bitmap in a scrollable, zoomable area, with a toolbar holding zoom-out, a
 * percentage readout, zoom-in and fit. SetFrame installs a frame and then either refits, or keeps
 * the zoom and scroll position when a same-sized frame arrives while zoomed. Buttons, keys and the
 * wheel all zoom through ChangeZoom, which keeps the bitmap pixel under an anchor point in place.
 * Fit and ChangeZoom both call LayoutImage to size and centre the image, then Pan to set clamped
 * offsets. IsFit decides whether resizes and DPI changes refit or only relayout.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AutoAdvance.Desktop;

internal sealed class ImageViewport : UserControl
{
    internal readonly ScrollViewer Scroll;
    internal readonly Button Plus, Minus, FitButton;
    internal readonly Canvas Surface;
    internal readonly WrapPanel Toolbar;
    /// <summary>
    /// Zoom counts device pixels per image pixel rather than DIPs, because DisplaySize divides by
    /// the DPI scale; at 1, each image pixel covers one screen pixel. ChangeZoom and FitZoom keep
    /// it within 0.01 to 16.
    /// </summary>
    internal double Zoom { get; private set; } = 1;
    /// <summary>
    /// Stays true until a zoom change; while it is set, resizes and DPI changes recompute the fit
    /// zoom instead of keeping Zoom.
    /// </summary>
    internal bool IsFit { get; private set; } = true;
    /// <summary>
    /// The pixel size the image is laid out at, which can differ from Bitmap's own size (see
    /// SetFrame); PixelAt and ChangeZoom convert through ratios, so the two stay consistent.
    /// </summary>
    private int _displayW, _displayH;
    internal BitmapSource Bitmap { get; private set; }
    internal readonly Image Image;
    private readonly TextBlock _percent;
    private Point? _pan;
    private double _panX, _panY;

    internal ImageViewport()
    {
        // Focusable so a click on the image gives it the keyboard shortcuts (UserControl is not
        // focusable by default).
        Focusable = true;
        Minus = new Button { Content = "−" };
        Plus = new Button { Content = "+" };
        FitButton = new Button();
        EditorIcons.Compact(Minus); EditorIcons.Tip(Minus, L.T("ZoomOut"));
        EditorIcons.Compact(Plus); EditorIcons.Tip(Plus, L.T("ZoomIn"));
        EditorIcons.Icon(FitButton, "M 2,7 L 2,2 7,2 M 13,2 L 18,2 18,7 M 18,13 L 18,18 13,18 M 7,18 L 2,18 2,13", L.T("EnhancementFit"));
        _percent = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 56, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 4, 4) };
        Toolbar = new WrapPanel();
        Toolbar.Children.Add(Minus);
        Toolbar.Children.Add(_percent);
        Toolbar.Children.Add(Plus);
        Toolbar.Children.Add(FitButton);
        // Stretch.Fill because LayoutImage sets the display size itself; the image is positioned on
        // the canvas so a small image can be centred.
        Image = new Image { Stretch = Stretch.Fill };
        Surface = new Canvas();
        Surface.SetResourceReference(Panel.BackgroundProperty, "Preview");
        Surface.Children.Add(Image);
        Scroll = new ScrollViewer
        {
            Content = Surface,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var root = new DockPanel();
        DockPanel.SetDock(Toolbar, Dock.Top);
        root.Children.Add(Toolbar);
        root.Children.Add(Scroll);
        Content = root;
        // The buttons stay disabled until SetFrame supplies a bitmap.
        SetEnabled(false);

        Minus.Click += ZoomOut;
        Plus.Click += ZoomIn;
        FitButton.Click += FitClick;
        // A double-click on the image area returns to Fit; it is taken on the scroll viewer, not
        // the control, so fast clicks on the zoom buttons do not count.
        Scroll.MouseDoubleClick += ResetClick;
        // The scroll viewer's own size is what Fit measures against.
        Scroll.SizeChanged += Sized;
        // Preview, because the scroll viewer handles the wheel itself for scrolling.
        Scroll.PreviewMouseWheel += Wheel;
        // Left button pans; the right button is left free for the editor's adjustment gesture.
        Surface.MouseLeftButtonDown += Down;
        Surface.MouseMove += Move;
        Surface.MouseLeftButtonUp += Up;
        Surface.LostMouseCapture += LostCapture;
        // The method named KeyDown hides the inherited event of that name, so it is attached
        // through the routed event.
        AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(KeyDown));
    }

    /// <summary>
    /// Keys act only when an image is shown and no text box, slider, selector or list item around
    /// the source or focused element would take them. Unmapped keys return before Handled is set,
    /// so they keep routing. Plus and minus zoom by 1.25 about the viewport centre, F refits, and
    /// the arrows scroll by 40 DIPs, which Pan clamps.
    /// </summary>
    internal void HandleKey(KeyEventArgs e)
    {
        if (Bitmap is null || Image.Source is null || e.Handled || InputOwnsKeys(e.OriginalSource) || InputOwnsKeys(Keyboard.FocusedElement)) return;
        switch (e.Key)
        {
            case Key.OemPlus or Key.Add: ChangeZoom(Zoom * 1.25, Center()); break;
            case Key.OemMinus or Key.Subtract: ChangeZoom(Zoom / 1.25, Center()); break;
            case Key.F: Fit(); break;
            case Key.Left: Pan(Scroll.HorizontalOffset - 40, Scroll.VerticalOffset); break;
            case Key.Right: Pan(Scroll.HorizontalOffset + 40, Scroll.VerticalOffset); break;
            case Key.Up: Pan(Scroll.HorizontalOffset, Scroll.VerticalOffset - 40); break;
            case Key.Down: Pan(Scroll.HorizontalOffset, Scroll.VerticalOffset + 40); break;
            default: return;
        }
        e.Handled = true;
    }
    private void SetEnabled(bool enabled) => Plus.IsEnabled = Minus.IsEnabled = FitButton.IsEnabled = enabled;

    /// <summary>
    /// Walks from the element up to the root, using the visual parent for visuals and the logical
    /// parent otherwise, since content elements are not visuals. Returns true at the first ancestor
    /// that uses keys itself; a null source, or one that is not a dependency object, gives false.
    /// </summary>
    internal static bool InputOwnsKeys(object source)
    {
        for (DependencyObject c = source as DependencyObject; c is not null;
             c = c is Visual ? VisualTreeHelper.GetParent(c) : LogicalTreeHelper.GetParent(c))
            if (c is System.Windows.Controls.Primitives.TextBoxBase or Slider or
                System.Windows.Controls.Primitives.Selector or ListBoxItem)
                return true;
        return false;
    }

    /// <summary>
    /// Throws on an unfrozen bitmap before changing any state. When the original size exceeds
    /// 24,000,000 pixels, the frame's own pixel size becomes the layout size; otherwise the frame
    /// is stretched to the original dimensions.
    /// </summary>
    internal void SetFrame(BitmapSource frame, int originalW, int originalH)
    {
        if (!frame.IsFrozen) throw new InvalidOperationException("Viewport requires detached frozen pixels.");
        var w = (long)originalW * originalH > 24_000_000 ? frame.PixelWidth : originalW;
        var h = (long)originalW * originalH > 24_000_000 ? frame.PixelHeight : originalH;
        // Zoom and scroll are kept only when a bitmap was already shown at this same layout size
        // and Fit had been left. The old offsets are read first because the relayout below can
        // move them.
        var sameGeometry = Bitmap is not null && _displayW == w && _displayH == h;
        var oldX = Scroll.HorizontalOffset;
        var oldY = Scroll.VerticalOffset;
        _displayW = w;
        _displayH = h;
        Bitmap = frame;
        Image.Source = frame;
        SetEnabled(true);
        AutomationProperties.SetHelpText(_percent, L.F("ZoomMeaning", frame.PixelWidth, frame.PixelHeight, originalW, originalH));
        if (!sameGeometry || IsFit)
        {
            Fit();
            return;
        }
        // Relays out at the unchanged Zoom, then restores the offsets, which Pan clamps if they
        // are now out of range.
        LayoutImage();
        Pan(oldX, oldY);
    }
    /// <summary>
    /// Only the displayed source is removed and Bitmap keeps the last frame; ChangeZoom and
    /// HandleKey test Image.Source, so they stay inactive.
    /// </summary>
    internal void Clear()
    {
        Image.Source = null;
        SetEnabled(false);
    }

    /// <summary>
    /// Converts device pixels to DIPs: 4000 pixels at zoom 0.3 with a DPI scale of 1.5 gives 4000 ×
    /// 0.3 / 1.5 = 800 DIPs.
    /// </summary>
    internal static Size DisplaySize(int width, int height, double zoom, double dpiX, double dpiY)
        => new(width * zoom / dpiX, height * zoom / dpiY);
    /// <summary>
    /// Finds the largest zoom that fits the whole image in the area less 2 DIPs, in device pixels.
    /// Example: an 802×602 viewport at scale 1 with a 4000×3000 image gives min(800/4000, 600/3000)
    /// = 0.2. Math.Max(1, …) keeps a zero-sized viewport from giving a zero or negative zoom.
    /// </summary>
    internal static double FitZoom(int width, int height, double availableW, double availableH, double dpiX, double dpiY)
        => Math.Clamp(Math.Min(Math.Max(1, availableW - 2) * dpiX / width, Math.Max(1, availableH - 2) * dpiY / height), .01, 16);
    /// <summary>
    /// DIP sizes depend on the DPI scale, so a DPI change redoes the layout, refitting while in Fit
    /// mode.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        if (IsFit) Fit();
        else LayoutImage();
    }
    private Point Center() => new(Scroll.ViewportWidth / 2, Scroll.ViewportHeight / 2);
    /// <summary>
    /// Maps a viewport point to bitmap pixels: it adds the scroll offset, subtracts the image's
    /// canvas offset, and scales by bitmap pixels per displayed DIP. LayoutImage must have run so
    /// that Image.Width and the canvas position are set.
    /// </summary>
    internal Point PixelAt(Point point) => new((Scroll.HorizontalOffset + point.X - Canvas.GetLeft(Image)) / Image.Width * Bitmap.PixelWidth,
        (Scroll.VerticalOffset + point.Y - Canvas.GetTop(Image)) / Image.Height * Bitmap.PixelHeight);
    /// <summary>
    /// Records the bitmap pixel under the anchor before relayout, then picks the offset that brings
    /// that pixel back under it. Example: pixel 1000 of a 4000-wide bitmap shown 1600 DIPs wide at
    /// left 0 lands at 400; with anchor X 300 the offset becomes 100.
    /// </summary>
    internal void ChangeZoom(double zoom, Point anchor)
    {
        if (Bitmap is null || Image.Source is null) return;
        var pixel = PixelAt(anchor);
        IsFit = false;
        Zoom = Math.Clamp(zoom, .01, 16);
        LayoutImage();
        Pan(pixel.X / Bitmap.PixelWidth * Image.Width + Canvas.GetLeft(Image) - anchor.X,
            pixel.Y / Bitmap.PixelHeight * Image.Height + Canvas.GetTop(Image) - anchor.Y);
    }
    /// <summary>
    /// Sets Zoom to FitZoom over the current viewport size, then resets the scroll to the origin.
    /// </summary>
    internal void Fit()
    {
        if (Bitmap is null) return;
        IsFit = true;
        var dpi = VisualTreeHelper.GetDpi(this);
        Zoom = FitZoom(_displayW, _displayH, Scroll.ViewportWidth, Scroll.ViewportHeight, dpi.DpiScaleX, dpi.DpiScaleY);
        LayoutImage();
        Pan(0, 0);
    }
    /// <summary>
    /// Sizes the image in DIPs and makes the canvas at least as large as the viewport, so a smaller
    /// image can be centred: a 300-wide image in an 800-wide viewport sits at left 250.
    /// UpdateLayout makes the extent current, so a following Pan clamps against the new scrollable
    /// size.
    /// </summary>
    private void LayoutImage()
    {
        if (Bitmap is null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var s = DisplaySize(_displayW, _displayH, Zoom, dpi.DpiScaleX, dpi.DpiScaleY);
        Image.Width = s.Width;
        Image.Height = s.Height;
        Surface.Width = Math.Max(Image.Width, Math.Max(1, Scroll.ViewportWidth));
        Surface.Height = Math.Max(Image.Height, Math.Max(1, Scroll.ViewportHeight));
        Canvas.SetLeft(Image, (Surface.Width - Image.Width) / 2);
        Canvas.SetTop(Image, (Surface.Height - Image.Height) / 2);
        _percent.Text = $" {Zoom * 100:0.#}% ";
        Scroll.UpdateLayout();
    }
    /// <summary>
    /// UpdateLayout applies the clamped offsets at once, so PixelAt reads them straight afterwards.
    /// </summary>
    internal void Pan(double x, double y)
    {
        Scroll.ScrollToHorizontalOffset(Math.Clamp(x, 0, Scroll.ScrollableWidth));
        Scroll.ScrollToVerticalOffset(Math.Clamp(y, 0, Scroll.ScrollableHeight));
        Scroll.UpdateLayout();
    }
    private void ZoomIn(object sender, RoutedEventArgs e) => ChangeZoom(Zoom * 1.25, Center());
    private void ZoomOut(object sender, RoutedEventArgs e) => ChangeZoom(Zoom / 1.25, Center());
    private void FitClick(object sender, RoutedEventArgs e) => Fit();
    private void ResetClick(object sender, RoutedEventArgs e) => Fit();
    /// <summary>
    /// While in Fit mode a resize refits; otherwise it keeps Zoom and only resizes the canvas and
    /// recentres the image.
    /// </summary>
    private void Sized(object sender, SizeChangedEventArgs e)
    {
        if (IsFit) Fit();
        else LayoutImage();
    }
    private void Wheel(object sender, MouseWheelEventArgs e)
    {
        // 0.8 is the inverse of 1.25, so one notch in and one notch out return to the same zoom
        // before clamping. The pointer is the anchor, and marking the event handled stops the
        // viewer from also scrolling.
        ChangeZoom(Zoom * (e.Delta > 0 ? 1.25 : .8), e.GetPosition(Scroll));
        e.Handled = true;
    }
    private void Down(object sender, MouseButtonEventArgs e)
    {
        // No pan starts while another element holds capture. Focus is taken so shortcuts reach
        // this control, and the drag state is recorded only once capture succeeds.
        if (Mouse.Captured is not null) return;
        Focus();
        if (Surface.CaptureMouse())
        {
            _pan = e.GetPosition(Scroll);
            _panX = Scroll.HorizontalOffset;
            _panY = Scroll.VerticalOffset;
            e.Handled = true;
        }
    }
    private void Move(object sender, MouseEventArgs e)
    {
        // The offset is the start offset plus the start point minus the current point, so dragging
        // 30 DIPs right scrolls 30 DIPs left and the image follows the pointer.
        if (_pan is { } p)
        {
            var now = e.GetPosition(Scroll);
            Pan(_panX + p.X - now.X, _panY + p.Y - now.Y);
        }
    }
    private void Up(object sender, MouseButtonEventArgs e)
    {
        _pan = null;
        Surface.ReleaseMouseCapture();
    }
    /// <summary>
    /// Capture can end without a button-up reaching Surface; clearing _pan here stops later moves
    /// from panning.
    /// </summary>
    private void LostCapture(object sender, MouseEventArgs e) => _pan = null;
    private void KeyDown(object sender, KeyEventArgs e)
    {
        HandleKey(e);
    }
}
