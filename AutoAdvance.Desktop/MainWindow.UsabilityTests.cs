/*
 * Runs an end-to-end usability pass against real WPF windows, working in a fresh temporary folder
 * and appending one "OK" or "FAIL" line per check to a report. It covers settings loading and
 * fallback, the config dialog's locking and save behaviour, source discovery races, editor guards
 * and localized labels. Discovery is driven by a local fake enumerator whose behaviour is switched
 * through the shared locals `calls`, `hold` and `fail`. The steps depend on one another: later
 * checks reuse the window, the settings written earlier, the added image and the frozen delivery
 * marker, so their order cannot be shuffled.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates and shows real WPF windows, so it has to run on an STA thread with a dispatcher.
    /// </summary>
    internal static async Task RunUsabilityTests()
    {
        // A unique folder per run keeps repeated runs from reading each other's config files;
        // nothing here deletes it afterwards.
        var root = Path.Combine(Paths.Data, "usability-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        var report = new List<string>();
        try
        {
            // Failed checks are recorded rather than thrown, so one failure does not stop later
            // checks; only an exception ends the run.
            void Check(bool ok, string name) => report.Add((ok ? "OK " : "FAIL ") + name);
            // Reads process-wide state left by startup; nothing earlier in this method changes the
            // language or theme.
            Check(L.Language == "en" && Theme.Effective == "dark", "fresh actual App startup English/dark");
            var missing = BrokerSettings.Load(Path.Combine(root, "missing.json"));
            Check(missing.Language == "en" && missing.Theme == "dark", "missing settings defaults");
            var configPath = Path.Combine(root, "config.json");
            // Each tuple is file content, expected language and expected theme; for example only
            // `Language: fr` gives fr/dark, and bad values for both give en/dark. Re-reading the
            // file proves Load did not rewrite it.
            foreach (var (content, lang, theme) in new[] { ("{\"Language\":\"fr\"}", "fr", "dark"), ("{\"Theme\":\"light\"}", "en", "light"), ("{\"Language\":\"bad\",\"Theme\":\"bad\"}", "en", "dark") })
            {
                File.WriteAllText(configPath, content); var loaded = BrokerSettings.Load(configPath);
                Check(loaded.Language == lang && loaded.Theme == theme && File.ReadAllText(configPath) == content, "individual missing/invalid fields: intentional fallback without write");
            }
            foreach (var language in new[] { "fr", "en", "es" })
            foreach (var themeValue in new[] { "light", "dark", "system" })
            {
                // Doubled braces are literal braces in the interpolated string; the unknown
                // `future` object rides along in all nine language/theme combinations.
                var content = $"{{ \"Language\":\"{language}\", \"Theme\":\"{themeValue}\", \"future\": {{\"n\":42}} }}";
                File.WriteAllText(configPath, content);
                var loaded = BrokerSettings.Load(configPath);
                Check(loaded.Language == language && loaded.Theme == themeValue && File.ReadAllText(configPath) == content, "explicit preferences byte-preserved " + language + themeValue);
            }
            File.WriteAllText(configPath, "{\"future\":{\"n\":42}}");
            var absent = BrokerSettings.Load(configPath);
            // Unknown properties are kept in `Extra` as JSON elements, so `future.n` must still
            // read back as 42.
            Check(absent.Language == "en" && absent.Theme == "dark" && absent.Extra["future"].GetProperty("n").GetInt32() == 42, "missing fields preserve extras");
            const string upgrade = "{ \"Language\":\"fr\", \"Theme\":\"light\", \"future\":17 }";
            File.WriteAllText(configPath, upgrade);
            // Clicking through RaiseEvent runs the real Save handler; PendingSave is awaited
            // because the save completes asynchronously.
            var browse = new ConfigWindow(configPath, null, () => null); browse.Show();
            browse.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await browse.PendingSave;
            // The spacing in `upgrade` would not survive reserialisation, so identical text shows
            // that an unchanged save wrote nothing.
            Check(File.ReadAllText(configPath) == upgrade, "upgrade explicit FR/light no-op config byte-for-byte unchanged");
            // `absent` is reused below as the base settings written at the next AtomicJson call.
            absent.Language = "invalid"; absent.Theme = "invalid"; absent.Validate();
            Check(absent.Language == "en" && absent.Theme == "dark", "intentional invalid-value fallback");
            // With root on a drive such as C:\, the expected result is "AutoAdvance-Poc" nested
            // under the second argument.
            var installedUser = Paths.ResolveWorkspace(Path.GetPathRoot(root)!, Path.Combine(root, "local-user"));
            Check(installedUser == Path.Combine(root, "local-user", "AutoAdvance-Poc"), "installed-style per-user path resolver; no installer executed");
            var freshStart = new ConfigWindow();
            freshStart.Show();
            // Only passes if no real settings file exists at Paths.Settings.
            Check(!File.Exists(Paths.Settings) && freshStart.SourceName.Text == "" && freshStart.SaveButton.IsEnabled, "fresh parameterless standalone config; no implicit write");
            freshStart.Close();
            // The padded name checks that the exact string, spaces included, survives save and
            // readback.
            var source = new TwainSource("  Synthetic exact source  ", "x86", "legacy");
            absent.PreferredSource = source.Name;
            absent.CapturePresets = [new CapturePreset(source, Guid.NewGuid(), [ImageOperation.Create("brightness", 12, "manual")])];
            CaptureSession.AtomicJson(configPath, absent);
            var calls = 0;
            TaskCompletionSource<IReadOnlyList<TwainSource>>? hold = null; var fail = false;
            // `calls` counts discoveries. A non-null `hold` keeps discovery pending until
            // SetResult; otherwise `fail` yields a faulted IOException task, and the default is a
            // completed list holding the one source.
            Func<Task<IReadOnlyList<TwainSource>>> discover = () => { calls++; return hold?.Task ?? (fail ? Task.FromException<IReadOnlyList<TwainSource>>(new IOException("synthetic")) : Task.FromResult<IReadOnlyList<TwainSource>>([source])); };
            var w = new MainWindow(null, enumerate: discover, settingsPath: configPath, sessionsPath: Path.Combine(root, "sessions"));
            w.Show();
            // Discovery starts when the window is shown, so control states are only checked after
            // it finishes.
            await Wait(() => !w._sources.Discovering);
            Check(w.AcquireButton.IsEnabled && w.TemplateBox.IsEnabled && w.ConfigButton.IsEnabled, "verified source, empty batch, no selection controls");
            // Snapshots the file bytes, the selection object and the call count, so cancel and
            // no-op save can be shown to leave all three untouched.
            var bytes = File.ReadAllBytes(configPath); var selection = w._sources; var before = calls;
            w.ConfigClick(w, new RoutedEventArgs());
            var dialog = w._configuration!;
            Check(dialog.IsVisible && dialog.SaveButton.IsEnabled && !w.AcquireButton.IsEnabled && !w.TemplateBox.IsEnabled, "actual editable config locks acquisition/template");
            dialog.Close();
            // Reference equality on `_sources` shows no new selection was built, and the unchanged
            // count shows no rediscovery.
            Check(selection == w._sources && calls == before && bytes.SequenceEqual(File.ReadAllBytes(configPath)) && w.AcquireButton.IsEnabled && w.TemplateBox.IsEnabled, "cancel preserves bytes and source state immediately");
            w.ConfigClick(w, new RoutedEventArgs());
            dialog = w._configuration!;
            dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await dialog.PendingSave;
            Check(!dialog.IsVisible && selection == w._sources && calls == before && bytes.SequenceEqual(File.ReadAllBytes(configPath)), "no-op Save does not write/restart discovery");
            w.ConfigClick(w, new RoutedEventArgs());
            dialog = w._configuration!;
            dialog.Delay.Text = "7";
            // Holding the file with FileShare.Read denies other handles write and delete access,
            // so the save inside this block is expected to fail.
            using (new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await dialog.PendingSave;
                // RelaunchSeconds still reads 3, the value active before the draft, while the
                // draft text "7" stays in the dialog.
                Check(dialog.IsVisible && dialog.Delay.Text == "7" && dialog.Notice.Text.Length > 0 && dialog.CloseButton.IsEnabled && w._settings.RelaunchSeconds == 3, "failed atomic replace retains draft and active settings");
            }
            // The stream is disposed by now, so the same dialog's retried save is expected to
            // succeed.
            dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await dialog.PendingSave;
            var saved = BrokerSettings.Load(configPath);
            Check(!dialog.IsVisible && saved.RelaunchSeconds == 7 && w._settings.RelaunchSeconds == 7 && saved.PreferredSource == source.Name && saved.CapturePresets.Length == 1 && saved.Extra["future"].GetProperty("n").GetInt32() == 42 && selection == w._sources, "ordinary save/readback preserves exact identity presets extras and verified source");
            // Simulates an outside edit between saves; the save at the next step must reload
            // fr/light and `external` instead of overwriting them.
            saved.Language = "fr"; saved.Theme = "light"; saved.Extra["external"] = System.Text.Json.JsonSerializer.SerializeToElement(19);
            CaptureSession.AtomicJson(configPath, saved);
            w.ConfigClick(w, new RoutedEventArgs()); dialog = w._configuration!; dialog.Delay.Text = "9"; dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await dialog.PendingSave;
            Check(w._settings.Language == "fr" && w._settings.Theme == "light" && w._settings.Extra["external"].GetInt32() == 19 && selection == w._sources, "settings reload includes prior external preferences/extras without losing verification");
            w._sources.Choose(source); Check(BrokerSettings.Load(configPath).Extra["external"].GetInt32() == 19, "later deliberate source save preserves reloaded extras");
            // Setting `hold` first keeps this discovery pending; it is completed and awaited after
            // the dialog is closed, then `hold` is cleared so later discoveries complete at once.
            hold = new TaskCompletionSource<IReadOnlyList<TwainSource>>(); var pending = w.DiscoverSources();
            Check(w._sources.Discovering && w.ConfigButton.IsEnabled && !w.AcquireButton.IsEnabled, "held discovery config reachable; unverified Start blocked");
            w.ConfigClick(w, new RoutedEventArgs()); dialog = w._configuration!;
            Check(dialog.IsVisible && !dialog.SaveButton.IsEnabled && dialog.Notice.Text == L.T("ConfigDiscovery") && dialog.CloseButton.IsEnabled, "discovery opens operable read-only real dialog");
            dialog.Close(); hold.SetResult([source]); await pending; hold = null;
            Check(w.AcquireButton.IsEnabled && w.ConfigButton.IsEnabled, "discovery success recomputes controls");
            hold = new TaskCompletionSource<IReadOnlyList<TwainSource>>(); var stale = w.DiscoverSources();
            // The selection is replaced while the held discovery is still pending; Choose(null)
            // puts the new one into simulation.
            w._sources.Close(); w._sources = new SourceSelection(w._settings, s => CaptureSession.AtomicJson(configPath, s)); w._sources.Choose(null);
            // Completing the stale discovery afterwards must not fill the replacement, which is
            // checked to have no available sources.
            w.PopulateSources(); w.UpdateSourceState(); hold.SetResult([source]); await stale; hold = null;
            Check(w._sources.Simulation && w._sources.Available.Count == 0 && w.AcquireButton.IsEnabled, "actual MainWindow discovery callback ignores replaced selection");
            // A successful discovery lets the real source be selected; `fail` then makes the next
            // discovery fault.
            await w.DiscoverSources(); w.SourceBox.SelectedItem = source; fail = true; await w.DiscoverSources();
            Check(!w.AcquireButton.IsEnabled && w.ConfigButton.IsEnabled, "discovery failure blocks Start only");
            fail = false; await w.DiscoverSources();
            // The new name is never returned by the enumerator, so after the save's rediscovery
            // Start must stay blocked.
            w.ConfigClick(w, new RoutedEventArgs()); dialog = w._configuration!; dialog.SourceName.Text = "Missing synthetic";
            dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await dialog.PendingSave; await Wait(() => !w._sources.Discovering);
            Check(!w.AcquireButton.IsEnabled && w.ConfigButton.IsEnabled && w._settings.PreferredSource == "Missing synthetic", "source change reloads safely and missing source stays blocked");
            w.SourceBox.SelectedIndex = 0; Check(w.AcquireButton.IsEnabled, "simulation selection ready");
            // Calls Discover on the selection directly, bypassing the window, then replaces the
            // selection before completion.
            var delayed = new TaskCompletionSource<IReadOnlyList<TwainSource>>(); var obsolete = w._sources.Discover(() => delayed.Task); w._sources.Close(); w._sources = new SourceSelection(w._settings, s => CaptureSession.AtomicJson(configPath, s)); w._sources.Choose(null);
            delayed.SetResult([source]); await obsolete; w.PopulateSources(); w.UpdateSourceState();
            Check(w._sources.Simulation && w._sources.Available.Count == 0, "late obsolete discovery completion rejected");
            // One synthetic image makes the batch nonempty, which is why TemplateBox stays
            // disabled after each editor closes.
            var input = TestImages.Generate(Path.Combine(root, "input")); w.AddImage(Directory.GetFiles(input).First(), "SYNTHETIC");
            await w.RefreshEditedThumbnails();
            foreach (var closeMode in new[] { "close", "cancel", "save" })
            {
                w.OpenEditor();
                // Single throws unless exactly one editor is open, which ends the run with a FAIL
                // line.
                var editor = w._editors.Values.Single(); Check(!w.AcquireButton.IsEnabled && !w.TemplateBox.IsEnabled && w.ConfigButton.IsEnabled, "real writable viewer guards " + closeMode);
                w.ConfigClick(w, new RoutedEventArgs()); dialog = w._configuration!;
                Check(dialog.ReadOnly && !dialog.SaveButton.IsEnabled && dialog.Notice.Text == L.T("ConfigEditor"), "viewer config read-only reason");
                dialog.Close();
                if (closeMode == "save") editor.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                else if (closeMode == "cancel") editor.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                else editor.Close();
                await Wait(() => w._editors.Count == 0);
                Check(w.AcquireButton.IsEnabled && !w.TemplateBox.IsEnabled && w.ConfigButton.IsEnabled, "controls restored, nonempty template protected " + closeMode);
            }
            foreach (var scenario in new[] { "busy", "delivery", "frozen" })
            {
                // The busy and delivery flags are reset after each pass, but the delivery.json
                // marker stays, so the session remains frozen for the later check.
                if (scenario == "busy") w.Busy(true); else if (scenario == "delivery") w._delivering = true; else CaptureSession.AtomicJson(Path.Combine(w._session!.Root, "delivery.json"), new { state = "ready" });
                w.UpdateOrganization();
                w.ConfigClick(w, new RoutedEventArgs()); dialog = w._configuration!;
                Check(dialog.IsVisible && dialog.ReadOnly && !dialog.SaveButton.IsEnabled && dialog.CloseButton.IsEnabled && dialog.Notice.Text.Length > 0, "config read-only " + scenario);
                dialog.Close(); if (scenario == "busy") w.Busy(false); else if (scenario == "delivery") w._delivering = false;
            }
            Check(!w.AcquireButton.IsEnabled && !w.TemplateBox.IsEnabled, "frozen guards retained");
            // L.Apply switches the language process-wide; Spanish is left active when the loop
            // ends.
            foreach (var language in new[] { "fr", "en", "es" })
            {
                L.Apply(language); w.UpdateLayout();
                Check(w.ManageTemplatesButton.Header.Equals(L.T("Manage")) && !L.T("Manage").EndsWith('…') && !L.T("Config").EndsWith('…'), "actual localized labels without dots " + language);
                Check(!w.ToolsMenu.Items.OfType<MenuItem>().Any(i => Equals(i.Header, L.T("MoveSwap")) || Equals(i.Header, L.T("DeveloperTools"))), "actual Tools tree clean " + language);
                // Outcome messages must be under 30 characters and must not contain "50".
                foreach (var key in new[] { "MoveCompleted", "ImagesSwapped", "ActionUndone", "ActionRedone" }) Check(L.T(key).Length < 30 && !L.T(key).Contains("50"), "concise outcome " + language + key);
            }
            w.Close();
            // EXIT=0 only means no exception occurred; failed checks still appear as FAIL lines.
            // An exception instead adds its text and EXIT=1 and is rethrown, and the report file
            // is overwritten either way.
            report.Add("EXIT=0");
        }
        catch (Exception ex) { report.Add("FAIL " + ex); report.Add("EXIT=1"); throw; }
        finally { File.WriteAllLines(Path.Combine(Paths.Data, "usability-report.txt"), report); }
    }
}
