/*
 * Runs in-process WPF checks against MainWindow. A probe records how the Tools submenu popup
 * reacts to focus, mouse capture and a template swap. A test routine then drives acquisition
 * outcomes, the preference save, every language/theme pair, contrast ratios and screenshots. Each
 * run works in a fresh GUID-named folder under Paths.Data, so settings and sessions never collide.
 * Findings go to text files under the Paths.Workspace diagnostics folder, and failures go through
 * PreferencesTests.Check. Both methods change the global language and theme: the probe leaves
 * Spanish and dark active, and the test routine ends on French and system.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AutoAdvance.Core;
using Image = System.Windows.Controls.Image;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a window with an empty source list and opens the Tools submenu twice, first with its
    /// styled template and then with the default one. It logs open state, popup state, focus and
    /// capture after each step, while event handlers record open, close, focus loss and capture
    /// loss in the order they fire.
    /// </summary>
    internal static async Task ProbePresentation()
    {
        L.Apply("es");
        Theme.Apply("dark");
        var root = Path.Combine(Paths.Data, "popup-probe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var window = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([]),
            Path.Combine(root, "settings.json"), Path.Combine(root, "sessions"));
        window.Show();
        await Task.Delay(150);
        window.Activate();
        var menu = PreferencesTests.Visuals<Menu>(window).Single();
        var tools = (MenuItem)menu.Items[0];
        tools.ApplyTemplate();
        var popup = (Popup)tools.Template.FindName("PART_Popup", tools);
        var report = new List<string>();
        tools.SubmenuOpened += (_, _) => report.Add("OPENED");
        tools.SubmenuClosed += (_, _) => report.Add("CLOSED");
        tools.LostKeyboardFocus += (_, e) => report.Add($"FOCUS_LOST to {e.NewFocus?.GetType().Name}");
        tools.LostMouseCapture += (_, _) => report.Add($"CAPTURE_LOST to {Mouse.Captured?.GetType().Name}");
        // SubTree capture is tried only to record whether the menu can take capture, then released
        // at once so it cannot affect the submenu opening below.
        var menuCapture = Mouse.Capture(menu, CaptureMode.SubTree);
        report.Add($"Mouse.Capture(menu, SubTree)={menuCapture}");
        if (menuCapture) Mouse.Capture(null);
        tools.Focus();
        tools.IsSubmenuOpen = true;
        // Three snapshots, taken before focusing, right after focusing and 150 ms later, show
        // whether the popup survives once queued dispatcher work has run.
        report.Add($"before focus menu={tools.IsSubmenuOpen} popup={popup.IsOpen} role={tools.Role} focusable={tools.Focusable}");
        Keyboard.Focus(tools);
        report.Add($"immediate menu={tools.IsSubmenuOpen} popup={popup.IsOpen} focus={tools.IsKeyboardFocusWithin} captured={Mouse.Captured?.GetType().Name}");
        await Task.Delay(150);
        report.Add($"delayed menu={tools.IsSubmenuOpen} popup={popup.IsOpen} focus={tools.IsKeyboardFocusWithin} captured={Mouse.Captured?.GetType().Name}");
        tools.IsSubmenuOpen = false;
        // Clearing Style makes the MenuItem fall back to its default template, and ApplyTemplate
        // rebuilds it, so the earlier PART_Popup reference no longer belongs to the live template.
        tools.Style = null;
        tools.ApplyTemplate();
        tools.Focus();
        tools.IsSubmenuOpen = true;
        await Task.Delay(150);
        report.Add($"DEFAULT menu={tools.IsSubmenuOpen} focus={tools.IsKeyboardFocusWithin} captured={Mouse.Captured?.GetType().Name}");
        // The popup child of the default template is captured only while the popup is still open.
        popup = (Popup)tools.Template.FindName("PART_Popup", tools);
        if (popup.IsOpen) PreferencesTests.CaptureElement((FrameworkElement)popup.Child, "image-edits-regression-popup-probe.png");
        tools.IsSubmenuOpen = false;
        // WriteAllLines replaces any earlier probe report instead of appending to it.
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "image-edits-regression-popup-probe.txt"), report);
        window.Close();
    }

    /// <summary>
    /// Uses one synthetic source and a loaded Gray16 TIFF. The manifest JSON and image hashes
    /// captured here are the baseline that every later step compares against, to show the batch
    /// stayed unchanged.
    /// </summary>
    async Task RunPreferencesTests(List<string> report)
    {
        var root = Path.Combine(Paths.Data, "preferences-wpf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var source = new TwainSource("Synthetic no hardware", "x86", "legacy");
        var path = Path.Combine(root, "settings.json");
        var window = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([source]), path, Path.Combine(root, "sessions"));
        window.Show();
        await Task.Delay(100);
        window.SourceBox.SelectedItem = source;
        var input = TestImages.Generate(Path.Combine(root, "input"));
        window.AddImage(Path.Combine(input, "02_gray16.tif"), "Synthetic preserved", null);
        var snapshot = JsonSerializer.Serialize(window._session!.Manifest());
        var hashes = window._session!.Images.Select(i => i.Sha256).ToArray();

        // Completion matrix: exactly one acquisition, no relaunch, earlier images retained.
        foreach (var outcome in new[] { "cancel", "no-image", "error" })
        {
            var launches = 0;
            // Replaces real acquisition with a callback that counts launches, sends messages
            // through receive and returns an exit code. For example, "error" sends an error
            // message and then a cancel completion and returns 1, "no-image" reports success and
            // returns 0, and "cancel" returns 2.
            window._acquireOverride = receive =>
            {
                launches++;
                if (outcome == "error") receive(JsonSerializer.SerializeToElement(new { type = "error", payload = new { message = "injected" } }));
                receive(JsonSerializer.SerializeToElement(new { type = "complete", payload = new { outcome = outcome == "no-image" ? "success" : "cancel", code = 0 } }));
                return Task.FromResult(outcome == "cancel" ? 2 : outcome == "error" ? 1 : 0);
            };
            await window.CaptureLoop();
            // The 1100 ms wait leaves room for any relaunch the loop might schedule, so launches
            // == 1 also rules out a delayed second acquisition.
            await Task.Delay(1100);
            PreferencesTests.Check(launches == 1 && !window._busy && hashes.SequenceEqual(window._session!.Images.Select(i => i.Sha256)), $"no relaunch or loss after {outcome}");
            report.Add($"PASS injected {outcome}: exactly one acquisition invocation, no relaunch, earlier Gray16 retained");
        }

        // Actual command path and busy-state disabling.
        window.Busy(true);
        PreferencesTests.Check(!window.PreferencesButton.IsEnabled, "preferences disabled during acquisition");
        window.Busy(false);
        var preferences = new PreferencesWindow(window._settings, path) { Owner = window };
        preferences.Show();
        preferences.Languages.SelectedIndex = 1; preferences.Themes.SelectedIndex = 1;
        // Language and theme are read before Save is clicked. The check then requires them to stay
        // unchanged, so the new selections must not take effect immediately, and the manifest JSON
        // must still equal the snapshot.
        var expectedLanguage = L.Language; var expectedTheme = Theme.Effective;
        preferences.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        PreferencesTests.Check(L.Language == expectedLanguage && Theme.Effective == expectedTheme && JsonSerializer.Serialize(window._session!.Manifest()) == snapshot, "preference save deferred without replacing batch");
        report.Add("PASS actual preference Save deferred until reopening, active lot unchanged; entry disabled during acquisition");

        // All nine language/theme combinations and several culture layouts.
        foreach (var language in new[] { "fr", "en", "es" })
            foreach (var theme in new[] { "light", "dark", "system" })
            {
                L.Apply(language); Theme.Apply(theme); window.Render();
                // Each stored file is rehashed through CaptureSession.SafeFile.
                // Convert.ToHexString yields uppercase hex and == compares ordinally, so a match
                // requires the stored Sha256 values to be uppercase hex of the unchanged bytes.
                PreferencesTests.Check(JsonSerializer.Serialize(window._session!.Manifest()) == snapshot && window._session.Images.All(i => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(CaptureSession.SafeFile(window._session.Root, i.FileName)))) == i.Sha256), "presentation preserves metadata/bytes/names");
            }
        report.Add("PASS all 9 language/theme combinations preserve complete session manifest, stable IDs, names, Gray16 original SHA256");
        L.Apply("es");
        foreach (var theme in new[] { "light", "dark" })
        {
            Theme.Apply(theme); window.Render();
            var oldCulture = CultureInfo.CurrentCulture;
            try
            {
                // Template routes run under es-ES, where the decimal separator is a comma. The
                // finally block restores the prior culture even if a route throws.
                CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
                await TemplateEditor.TestRoutes(window, Path.Combine(root, theme), report);
            }
            finally { CultureInfo.CurrentCulture = oldCulture; }
            // Four surfaces times three text brushes gives 12 pairs per theme, and each pair must
            // reach a contrast ratio of at least 4.5.
            foreach (var surface in new[] { "Surface", "Card", "Selected", "Hover" })
                foreach (var text in new[] { "Text", "Muted", "Disabled" })
                    PreferencesTests.Check(PreferencesTests.Contrast(Theme.Brush(text), Theme.Brush(surface)) >= 4.5, $"readable contrast {theme}{text}{surface}");

            // Exact presentation captures with a real image loaded.
            var display = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([source]), path, Path.Combine(root, "display-" + theme)) { Width = 1000, Height = 650 };
            display.Show(); await Task.Delay(100);
            display.AddImage(Path.Combine(input, "02_gray16.tif"), "Synthetic screenshot", null);
            Screenshot(display, $"image-edits-regression-main-{theme}.png");
            display.Activate();
            var menu = PreferencesTests.Visuals<Menu>(display).Single();
            var tools = (MenuItem)menu.Items[0];
            // The same capture-then-release step as in the probe; its result is passed to
            // RenderPopup, which receives the report alongside it.
            var menuCapture = Mouse.Capture(menu, CaptureMode.SubTree); if (menuCapture) Mouse.Capture(null);
            tools.Focus(); tools.ApplyTemplate();
            tools.IsSubmenuOpen = true;
            await Task.Delay(100);
            var popup = (Popup)tools.Template.FindName("PART_Popup", tools);
            // AppendAllText adds one timestamped state line per theme per run, so this file grows
            // across runs.
            File.AppendAllText(Path.Combine(Paths.Workspace, "diagnostics", "image-edits-regression-popup-state.txt"), $"{DateTime.Now:o} open={tools.IsSubmenuOpen} popup={popup.IsOpen} items={tools.Items.Count} loaded={tools.IsLoaded} enabled={tools.IsEnabled} active={display.IsActive} focus={tools.IsKeyboardFocusWithin}\n");
            await PreferencesTests.RenderPopup(popup, display, $"image-edits-regression-menu-{theme}.png", menuCapture, report);
            tools.IsSubmenuOpen = false;
            // The dialog edits the main window's settings and file but is owned by the display
            // window, so it opens over the window being captured.
            var prefs = new PreferencesWindow(window._settings, path) { Owner = display };
            prefs.Show();
            var comboCapture = Mouse.Capture(prefs.Languages, CaptureMode.SubTree); if (comboCapture) Mouse.Capture(null);
            prefs.Languages.IsDropDownOpen = true; await Task.Delay(100);
            Screenshot(prefs, $"image-edits-regression-preferences-{theme}.png");
            // The dropdown popup is found in the Languages ComboBox's own template while
            // IsDropDownOpen is still true.
            await PreferencesTests.RenderPopup((Popup)prefs.Languages.Template.FindName("PART_Popup", prefs.Languages), prefs, $"image-edits-regression-dropdown-{theme}.png", comboCapture, report);
            prefs.Languages.IsDropDownOpen = false;
            prefs.Close();
            var config = new ConfigWindow { Owner = display };
            config.Show(); await Task.Delay(100);
            Screenshot(config, $"image-edits-regression-config-{theme}.png");
            config.Close();
            display.Close();
            report.Add($"PASS {theme} semantic text/hover/selection/disabled contrast >=4.5; WPF menu/dropdown/config/dialog visuals rendered; native interaction status recorded separately");
        }
        window.Close();
        // The run always ends on French and the system theme, whatever was active before it
        // started, and it overwrites the earlier test report.
        L.Apply("fr"); Theme.Apply("system");
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "image-edits-regression-wpf-tests.txt"), report);
    }
}
