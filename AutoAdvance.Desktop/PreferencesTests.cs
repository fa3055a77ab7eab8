using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;
/// <summary>
/// Helpers of the preferences and presentation self-tests, and the model checks of the language
/// and theme preferences.
/// </summary>
internal static class PreferencesTests
{
    /// <summary>
    /// Throws at the first failed check; callers add their own PASS line.
    /// </summary>
    internal static void Check(bool ok, string name)
    {
        if (!ok) throw new Exception(name);
    }

    internal static IEnumerable<T> Visuals<T>(DependencyObject root) => MainWindow.VisualDescendants(root).OfType<T>();

    /// <summary>
    /// Renders the element as laid out to a PNG under the workspace diagnostics folder, at the
    /// device pixel size of its DPI like MainWindow.Screenshot.
    /// </summary>
    internal static void CaptureElement(FrameworkElement element, string fileName)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(Paths.Workspace, "diagnostics", fileName));
        png.Save(stream);
    }

    /// <summary>
    /// The WCAG contrast ratio of two solid brushes, from 1 (same colour) to 21 (black on white).
    /// </summary>
    internal static double Contrast(Brush a, Brush b)
    {
        double first = MainWindow.RelativeLuminance(((SolidColorBrush)a).Color), second = MainWindow.RelativeLuminance(((SolidColorBrush)b).Color);
        return (Math.Max(first, second) + .05) / (Math.Min(first, second) + .05);
    }

    /// <summary>
    /// Captures a menu or drop-down popup. Whether the native popup stayed open depends on focus
    /// and mouse capture, which a synthetic run does not control, so that state is recorded
    /// rather than checked, and the popup's content is rendered either way.
    /// </summary>
    internal static async Task RenderPopup(Popup popup, Window owner, string fileName, bool captureReset, List<string> report)
    {
        // The popup lays out its content on a later dispatcher pass; this lets that pass run.
        await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        var content = (FrameworkElement)popup.Child;
        bool open = popup.IsOpen;
        // A popup that closed again before its first layout has no size yet; it is laid out here
        // on its own so the same visuals can still be rendered.
        if (content.ActualWidth == 0 || content.ActualHeight == 0)
        {
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            content.Arrange(new Rect(content.DesiredSize));
            content.UpdateLayout();
        }
        CaptureElement(content, fileName);
        report.Add($"OBSERVED {fileName}: popup open={open} owner active={owner.IsActive} capture reset={captureReset} size={content.ActualWidth:0}x{content.ActualHeight:0}");
    }

    /// <summary>
    /// Language and theme preferences as stored in the settings file, without any window.
    /// </summary>
    internal static void Models()
    {
        var report = new List<string>();
        void Pass(bool ok, string name) { Check(ok, "Preferences: " + name); report.Add("PASS " + name); }
        string root = Path.Combine(Paths.Data, "preferences-model-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, "settings.json");
        var defaults = new BrokerSettings();
        Pass(defaults.Language == "en" && defaults.Theme == "dark", "defaults English and dark");
        // Every offered value is saved the way the settings are saved and must load back as
        // written, next to a field this version does not know.
        foreach (var language in new[] { "fr", "en", "es" })
            foreach (var theme in new[] { "light", "dark", "system" })
            {
                var settings = new BrokerSettings { Language = language, Theme = theme, Extra = new() { ["future"] = JsonSerializer.SerializeToElement(7) } };
                CaptureSession.AtomicJson(path, settings);
                var loaded = BrokerSettings.Load(path);
                Pass(loaded.Language == language && loaded.Theme == theme && loaded.Extra!["future"].GetInt32() == 7, $"{language}/{theme} persisted with unknown field kept");
            }
        // An unknown language or theme falls back to the default, while a bad driver value in the
        // same file is refused.
        File.WriteAllText(path, "{\"Language\":\"de\",\"Theme\":\"blue\"}");
        var fallback = BrokerSettings.Load(path);
        Pass(fallback.Language == "en" && fallback.Theme == "dark", "unknown language and theme fall back to defaults");
        File.WriteAllText(path, "{\"Language\":\"fr\",\"Dsm\":\"other\"}");
        bool refused = false;
        try { BrokerSettings.Load(path); }
        catch (InvalidDataException) { refused = true; }
        Pass(refused, "invalid driver setting refused, not replaced");
        // Applying a language or theme changes what is shown now: a text differs between French and
        // English, and the Surface brush windows read differs between light and dark. The startup
        // settings are applied again afterwards, as App does.
        L.Apply("fr");
        var french = L.T("Save");
        L.Apply("en");
        Pass(L.T("Save") != french, "applied language changes the texts");
        Theme.Apply("light");
        var light = Application.Current.Resources["Surface"];
        Theme.Apply("dark");
        Pass(!Equals(Application.Current.Resources["Surface"], light), "applied theme changes the brushes");
        var startup = BrokerSettings.Load(Paths.Settings);
        L.Apply(startup.Language);
        Theme.Apply(startup.Theme);
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "preferences-model-tests.txt"), report);
    }
}
