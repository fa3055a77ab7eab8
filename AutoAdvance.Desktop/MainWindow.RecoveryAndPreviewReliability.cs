/*
 * Reports and prunes temporary storage for the capture sessions folder, and runs a self-test that
 * drives real windows through synthetic capture, preview races, input failures and layout checks.
 * StorageClick runs a RecoveryRetention pass off the UI thread and shows either counts or a busy
 * notice. InitializeRecovery creates the shared _recovery store, and ScheduleRecovery keeps at
 * most one of its background runs going, exposed as RecoveryWork. RunPreviewReliabilityTests works
 * in a fresh folder, writes solid-colour BMP fixtures and runs each scenario in turn. Every Check
 * result goes into a report that is written once at the end.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AutoAdvance.Core;
using Microsoft.Win32;
namespace AutoAdvance.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Run is called with true here and with false in ScheduleRecovery. A Locked result replaces
    /// the counts with the RecoveryBusy text; otherwise the plan's total, protected and byte counts
    /// are formatted into StorageCounts.
    /// </summary>
    private async void StorageClick(object sender, RoutedEventArgs e)
    {
        var store = new RecoveryRetention(_sessionsPath);
        var result = await Task.Run(() => store.Run(true));
        // The window can close while the pass runs, so the method returns rather than showing a
        // dialog owned by a closed window.
        if (_closed) return;
        UiDialog.Show(this, L.T("StorageInfo") + "\n\n" + (result.Locked ? L.T("RecoveryBusy") : L.F("StorageCounts", result.Plan.Total, result.Plan.Protected, result.Plan.Bytes)), L.T("TemporaryStorage"), MessageBoxButton.OK);
    }
    /// <summary>
    /// Holds the most recent background recovery task and is set only by ScheduleRecovery, so other
    /// code can await the current run.
    /// </summary>
    internal Task<RecoveryResult>? RecoveryWork { get; private set; }
    private void InitializeRecovery(string? explicitRoot)
    {
        // In test mode, recovery starts only when both the --polish-recovery-test argument and an
        // explicit root are present. Outside test mode it always starts.
        if (_testing && (!Environment.GetCommandLineArgs().Contains("--polish-recovery-test") || explicitRoot is null)) return;
        _recovery = new(_sessionsPath);
        ScheduleRecovery();
    }
    private void ScheduleRecovery()
    {
        // Nothing happens when recovery was never initialised or a run is still in progress, so at
        // most one Run is active. A completed or faulted task is replaced.
        if (_recovery is null || RecoveryWork is { IsCompleted: false }) return;
        // The lambda captures this local, so the started run keeps using this store even if
        // _recovery is reassigned later; it can be cancelled through _recoveryCancel.
        var store = _recovery;
        RecoveryWork = Task.Run(() => store.Run(false, _recoveryCancel.Token));
    }
    internal static async Task RunPreviewReliabilityTests()
    {
        var architecture = RuntimeInformation.ProcessArchitecture.ToString();
        // The GUID suffix gives each run its own folder under Paths.Data, so fixtures and session
        // files from earlier runs cannot interfere.
        var root = Path.Combine(Paths.Data, "preview-reliability-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        // The process architecture is part of the file name, so runs under different architectures
        // write separate logs.
        var reportPath = Path.Combine(Paths.Workspace, "diagnostics", "preview-reliability-after-ui-" + architecture + ".log");
        // The header records time, build label, architecture and UI thread id. The local Check
        // forwards to the static Check with this run's report list.
        var report = new List<string> { $"{DateTimeOffset.Now:o} {BuildLabel} {architecture} UI thread={Environment.CurrentManagedThreadId}; synthetic only" }; void Check(bool ok, string name) => MainWindow.Check(ok, name, report);
        // Dispatcher exceptions are counted and marked handled, so one failure does not stop the
        // remaining scenarios. The final check requires the count to be zero.
        var unhandled = 0; Application.Current.DispatcherUnhandledException += (_, args) => { unhandled++; args.Handled = true; };
        // Test windows come from the race scenario's factory, which writes each window's settings
        // under this run's root and offers only the synthetic source.
        var source = new TwainSource("SYNTHETIC HELD SOURCE", "x86", "legacy"); var scenario = new PreviewRaceScenario { root = root, source = source };
        var fixtures = scenario.fixtures = new string[3];
        for (var i = 0; i < fixtures.Length; i++)
        {
            fixtures[i] = Path.Combine(root, "synthetic" + i + ".bmp");
            // Every byte of a fixture has the same value, 30 + i * 50, giving 30, 80 and 130. The
            // average luma of a decoded preview therefore identifies the fixture exactly. The
            // stride is 640 * 3 = 1920 bytes for Bgr24.
            var pixels = Enumerable.Repeat((byte)(30 + i * 50), 640 * 480 * 3).ToArray();
            var bmp = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, pixels, 640 * 3);
            var enc = new BmpBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp)); using var f = File.Create(fixtures[i]); enc.Save(f);
        }
        // The whole capture scenario runs twice, first without a preset and then with one. The
        // preset adds 51 to every expected luma.
        foreach (var preset in new[] { false, true })
        {
            // The source list must hold two entries before the synthetic source can be selected.
            var w = scenario.CreateWindow("live-" + preset, preset); w.Show(); await Wait(() => w.SourceBox.Items.Count == 2);
            w.SourceBox.SelectedItem = source; Check(w._sources.Verified, "synthetic source selected and verified");
            // One arrival and one release signal per cycle let the test pause each cycle.
            // RunContinuationsAsynchronously stops SetResult from running the awaiting
            // continuation inline on the caller.
            var arrived = Enumerable.Range(0, 3).Select(_ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
            var release = Enumerable.Range(0, 3).Select(_ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
            // The injected capture is the synthetic worker of CaptureCycleScenario: cycles 0 to 2 each
            // emit one fixture twice from a worker thread, the fourth start reports cancelled.
            var cycles = new CaptureCycleScenario { w = w, scenario = scenario, arrived = arrived, release = release }; w._acquireOverride = cycles.SyntheticCapture;
            // The loop is started but not awaited, so the test can inspect the window between
            // cycles while the source stays held.
            var capture = w.CaptureLoop();
            for (var n = 0; n < 3; n++)
            {
                // Waits up to 15 seconds for cycle n, then takes the newest image by Sequence.
                await arrived[n].Task.WaitAsync(TimeSpan.FromSeconds(15)); var item = w._session.Images.OrderBy(i => i.Sequence).Last();
                // One image per started cycle, even though each fixture is emitted twice, shows
                // the duplicate was dropped.
                Check(w._busy && cycles.starts == n + 1 && w._session.Images.Count == n + 1, "stored event counted while source held open; duplicate ignored");
                Check(w.PreviewState(item) != L.T("Empty"), "occupied slot never Empty during rendering");
                await Wait(() => w._thumbnails.ContainsKey(item.Id));
                w.UpdateLayout(); var actual = Preview(w, item);
                // For example, cycle 1 with the preset expects 30 + 50 + 51 = 131.
                Check(actual is not null && AverageLuma(actual) == 30 + n * 50 + (preset ? 51 : 0), "LIVE actual card Image.Source known BMP pixels preset=" + preset + " cycle=" + n + "; terminal barrier still closed");
                Check(cycles.callbackThread != w.Dispatcher.Thread.ManagedThreadId, "true background-origin worker callback safely marshalled");
                Check(w._session.History(item.Id).Steps.Length == (preset ? 1 : 0), "snapshot preset applied exactly once");
                // Alternating between 1280x800 and 1000x650 and selecting the first image forces a
                // re-render. The next wait then requires the same bitmap object to stay cached for
                // this item.
                w.Width = n % 2 == 0 ? 1280 : 1000; w.Height = n % 2 == 0 ? 800 : 650; w._selected = w._session.Images[0].Id; w.Render();
                await Wait(() => w.PreviewState(item).Length == 0 && ReferenceEquals(w._thumbnails[item.Id], actual));
                Check(w.StopButton.IsEnabled && w.AdjustButton.IsEnabled && !w.CanOrganize, "Stop/read-only selection available, mutations blocked in capture");
                // Releasing cycle n lets it finish so the loop can start the next one.
                release[n].SetResult();
            }
            // The fourth start reports cancelled, which ends the loop without a fourth image.
            await capture.WaitAsync(TimeSpan.FromSeconds(15));
            Check(cycles.starts == 4 && w._session.Images.Count == 3 && !w._busy, "three successful cycles then no-image cancel stops relaunch, pool retained");
            // A second, directly awaited run checks that another cancelled start keeps all three
            // cards.
            await w.CaptureLoop();
            Check(cycles.starts == 5 && w._session.Images.Count == 3, "second cancelled cycle stops with all cards present");
            Check(!w.LogBox.Text.Contains("PREVIEW_ERROR"), "three cycles no hidden renderer errors");
            Check(w._session.Images.Select(i => i.Slot).SequenceEqual(new[] { 0, 1, 2 }), "counts and slot order independent of preview cache");
            // Each stored file is re-hashed from its path under the session root and compared with
            // the recorded SHA-256, showing previews never rewrite originals.
            foreach (var i in w._session.Images) Check(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(CaptureSession.SafeFile(w._session.Root, i.FileName)))) == i.Sha256, "captured original SHA unchanged");
            w.Close();
        }
        // Editor target branch/stale markers with synthetic files only.
        var race = scenario.CreateWindow("races", false); race.Show(); race.AddImage(fixtures[0], "Synthetic", null); race.AddImage(fixtures[1], "Synthetic", null); await race.RefreshEditedThumbnails();
        var first = race._session.Images[0]; var other = race._session.Images[1]; var good = race._thumbnails[first.Id];
        // Each thumbnail request is parked in pending with a frozen luma-160 frame. The test then
        // decides when and in what order requests complete. Freezing lets the frame be used from
        // any thread.
        var pending = new List<(TaskCompletionSource<BitmapSource> Task, BitmapSource Frame)>(); race._thumbnailOverride = (_, _, _, _) => { TaskCompletionSource<BitmapSource> t = new(TaskCreationOptions.RunContinuationsAsynchronously); BitmapSource f = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, Enumerable.Repeat((byte)160, 640 * 480 * 3).ToArray(), 640 * 3); f.Freeze(); pending.Add((t, f)); return t.Task; };
        race._session.CommitEdits(first.Id, new[] { ImageOperation.Create("brightness", 20, "manual") }, false); race.Render();
        await Wait(() => pending.Count == 2); Check(ReferenceEquals(race._thumbnails[first.Id], good) && race.PreviewState(first) == L.T("PreviewStalePending"), "valid old thumbnail retained and explicitly stale during recipe change");
        // Returning to history step 0 queues a third request while the edited ones are still
        // pending.
        race._session.SelectHistory(first.Id, 0); race.Render(); await Wait(() => pending.Count == 3);
        // The requests complete in reverse order, pending[1] before pending[0], and pending[2] is
        // never completed. The thumbnail must still show the unedited luma 30, not the 160 frame.
        pending[1].Task.SetResult(pending[1].Frame); await Wait(() => pending[1].Task.Task.IsCompletedSuccessfully); pending[0].Task.SetResult(pending[0].Frame); await Task.Delay(100);
        Check(AverageLuma((BitmapSource)race._thumbnails[first.Id]) == 30, "reversed async completions cannot replace cursor0 with stale edited result");
        race._thumbnailOverride = null;
        // Three round trips between the edit and step 0, now using the real renderer, must each
        // end on luma 30.
        for (var timeline = 0; timeline < 3; timeline++)
        {
            race._session.SelectHistory(first.Id, 1); race.Render(); await race.RefreshEditedThumbnails();
            race._session.SelectHistory(first.Id, 0); race.Render(); await race.RefreshEditedThumbnails();
            Check(AverageLuma((BitmapSource)race._thumbnails[first.Id]) == 30, "neutral/edit/Original repeated round trip " + timeline);
        }
        // Missing, corrupt and deleted originals preserve every card and explicitly fail, overwriting stale imagery only after success.
        var original = CaptureSession.SafeFile(race._session.Root, first.FileName);
        // Reading the original first confirms it exists and is readable before the failure passes
        // begin.
        File.ReadAllBytes(original);
        foreach (var missing in new[] { true, false })
        {
            // In the missing pass the original is hidden by renaming it; otherwise a 3-byte file
            // is substituted with its own matching hash, so the hash check passes and decoding
            // fails.
            if (missing) File.Move(original, original + ".held");
            else { File.WriteAllBytes(Path.Combine(race._session.Root, "synthetic-corrupt.bmp"), new byte[] { 1, 2, 3 }); var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(race._session.Root, "synthetic-corrupt.bmp")))); race._thumbnailOverride = (root, image, history, token) => EditedImages.ThumbnailAsync(root, image with { FileName = "synthetic-corrupt.bmp", Sha256 = hash }, history with { OriginalHash = hash }, token); }
            // The thumbnail is force-queued and _selectedPreviewKey is cleared, so both the card
            // and the selected preview are rendered again from the broken input.
            race.QueueThumbnail(first, true); await race.RefreshEditedThumbnails(); race._selected = first.Id; race._selectedPreviewKey = null; race.Render(); await Task.Delay(100);
            // A failed render keeps the old thumbnail, marks it PreviewStaleFailed and leaves the
            // other card's thumbnail in place.
            Check(race._thumbnailWork[first.Id].Failed && race.PreviewState(first) == L.T("PreviewStaleFailed") && race._thumbnails.ContainsKey(other.Id), "missing/corrupt preview preserves all cards, old variant explicitly failed");
            // Restores the renamed original, or removes the corrupt-file override, before the
            // manual retry.
            if (missing) File.Move(original + ".held", original); else race._thumbnailOverride = null;
            race.RefreshPreviewsClick(race, new RoutedEventArgs()); await race.RefreshEditedThumbnails();
            await Wait(() => race.PreviewState(first).Length == 0);
            Check(race.PreviewState(first) == "", "bounded manual retry succeeds after synthetic input restored");
        }
        // Dropping the cached thumbnail and recipe leaves nothing to fall back on, so the failure
        // must show PreviewFailed rather than a stale image.
        race._thumbnails.Remove(first.Id); race._thumbnailRecipes.Remove(first.Id);
        File.Move(original, original + ".held"); race.QueueThumbnail(first, true); await race.RefreshEditedThumbnails(); race.Render();
        Check(race.PreviewState(first) == L.T("PreviewFailed") && race._session.Images.Count == 2, "no cached image: explicit unavailable state, never false empty");
        // The selected preview is captured before the forced re-render, so the check can require
        // the same object to remain after the failure.
        var retainedSelected = race.SelectedPreview.Source;
        race._selectedPreviewKey = null; race.Render(); await Wait(() => race.PreviewState(first) == L.T("PreviewStaleFailed"));
        Check(retainedSelected is not null && ReferenceEquals(retainedSelected, race.SelectedPreview.Source) && race._thumbnails.ContainsKey(other.Id), "full selected-preview failure retains prior preview and other cards, explicitly failed");
        // Restores the original and refreshes, so the identity scenarios below start from a
        // working image.
        File.Move(original + ".held", original); race.RefreshPreviewsClick(race, new RoutedEventArgs()); await race.RefreshEditedThumbnails();
        // Diagnostics must carry image identity, thread and stack fields but neither the root path
        // nor a .bmp file name.
        var errors = race.LogBox.Text.Split('\n').Where(line => line.Contains("PREVIEW_ERROR")).ToArray(); Check(errors.Length > 0 && errors.All(line => line.Contains(first.Id.ToString("N")) && scenario.IsRedactedDiagnostic(line)), "sanitized preview diagnostics include identity, threads and stack methods without file paths/content");
        // Race identity: movement/additional rendering/deletion and a same-GUID
        // new or reloaded session must reject completions from their old work.
        TaskCompletionSource<BitmapSource>? held = null; BitmapSource? heldFrame = null; race._thumbnailOverride = (_, _, _, _) => { held = new(TaskCreationOptions.RunContinuationsAsynchronously); heldFrame = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, Enumerable.Repeat((byte)180, 640 * 480 * 3).ToArray(), 640 * 3); heldFrame.Freeze(); return held.Task; };
        race.QueueThumbnail(first, true); await Wait(() => held is not null); var stale = held!; var staleFrame = heldFrame!;
        // The image moves to organisation slot 1 while its render is held. Once the real renderer
        // has committed the current card, the late result arrives and the stored recipe must still
        // match the current PreviewKey.
        race._session.MoveOrSwap(race._session.Id, first.Id, race._session.OrganizationSlot(first.Slot), race._session.OrganizationSlot(1));
        race._thumbnailOverride = null; race.Render(); await race.RefreshEditedThumbnails(); stale.SetResult(staleFrame); await Task.Delay(50);
        Check(race._thumbnailRecipes[first.Id] == race.PreviewKey(race._session.Images.Single(i => i.Id == first.Id), race._session.History(first.Id)), "move pending render rejected by slot identity; current card committed");
        held = null; race._thumbnailOverride = (_, _, _, _) => { held = new(TaskCreationOptions.RunContinuationsAsynchronously); heldFrame = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, Enumerable.Repeat((byte)170, 640 * 480 * 3).ToArray(), 640 * 3); heldFrame.Freeze(); return held.Task; };
        race.QueueThumbnail(race._session.Images.Single(i => i.Id == other.Id), true); await Wait(() => held is not null);
        // The first image is deleted while a render for the other image is held. After the late
        // completion, the deleted id must have no thumbnail.
        stale = held!; staleFrame = heldFrame!; race._session.Delete(first.Id, false); race.Render(); race._thumbnailOverride = null; stale.SetResult(staleFrame); await Task.Delay(50);
        Check(!race._thumbnails.ContainsKey(first.Id), "late deleted-image completion cannot resurrect card");
        race._session.Undo(); race.Render(); await race.RefreshEditedThumbnails();
        Check(race._session.Images.Any(i => i.Id == first.Id) && race._thumbnails.ContainsKey(first.Id), "delete/undo restores occupied thumbnail by image identity");
        held = null; race._thumbnailOverride = (_, _, _, _) => { held = new(TaskCreationOptions.RunContinuationsAsynchronously); heldFrame = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, Enumerable.Repeat((byte)190, 640 * 480 * 3).ToArray(), 640 * 3); heldFrame.Freeze(); return held.Task; };
        race.QueueThumbnail(race._session.Images.Single(i => i.Id == first.Id), true); await Wait(() => held is not null);
        // The root is kept so the same session can be recovered later. NewSession replaces the
        // session while a render from the old one is held.
        stale = held!; staleFrame = heldFrame!; var priorRoot = race._session.Root; race.NewSession(); stale.SetResult(staleFrame); await Task.Delay(80);
        Check(race._session.Images.Count == 0 && race._thumbnails.Count == 0 && race.SelectedPreview.Source is null, "new lot clears selected preview and ignores late old-session completion");
        // Recovering from the saved root creates a new session object for the same folder, which
        // must regenerate both thumbnails.
        race._thumbnailOverride = null; race.CancelPreviews(); race._session.Dispose(); race._session = CaptureSession.Recover(priorRoot); race._selected = null; race.Render(); await race.RefreshEditedThumbnails();
        Check(race._session.Images.Count == 2 && race._thumbnails.Count == 2, "recovered session regenerates previews without losing images");
        held = null; race._thumbnailOverride = (_, _, _, _) => { held = new(TaskCreationOptions.RunContinuationsAsynchronously); heldFrame = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, Enumerable.Repeat((byte)210, 640 * 480 * 3).ToArray(), 640 * 3); heldFrame.Freeze(); return held.Task; };
        race.QueueThumbnail(race._session.Images[0], true); await Wait(() => held is not null); stale = held!; staleFrame = heldFrame!;
        // Cancelling, disposing and recovering again with empty caches makes the next thumbnail
        // fresh. The late completion from the previous session object must not replace it.
        race.CancelPreviews(); race._session.Dispose(); race._session = CaptureSession.Recover(priorRoot); race._thumbnails.Clear(); race._thumbnailRecipes.Clear(); race._thumbnailOverride = null;
        race.Render(); await race.RefreshEditedThumbnails(); var recoveredThumb = race._thumbnails[race._session.Images[0].Id]; stale.SetResult(staleFrame);
        await Task.Delay(50); Check(ReferenceEquals(recoveredThumb, race._thumbnails[race._session.Images[0].Id]), "recover same GUID rejects late prior session-object completion");
        held = null; race._thumbnailOverride = (_, _, _, _) => { held = new(TaskCreationOptions.RunContinuationsAsynchronously); heldFrame = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr24, null, Enumerable.Repeat((byte)220, 640 * 480 * 3).ToArray(), 640 * 3); heldFrame.Freeze(); return held.Task; };
        race.QueueThumbnail(race._session.Images[0], true); await Wait(() => held is not null); stale = held!; staleFrame = heldFrame!;
        // The window closes while a render is held. Afterwards no thumbnail work may remain, even
        // after the late completion.
        race.Close(); stale.SetResult(staleFrame); await Task.Delay(80);
        Check(race._closed && race._thumbnailWork.Count == 0, "close cancels work and late completion cannot touch controls/session");
        // Matrix: French/English/Spanish, light/dark, both bounded window sizes and menu routes.
        var layoutPattern = Path.Combine(TestImages.Generate(Path.Combine(root, "layout-patterns")), "02_gray16.tif");
        foreach (var language in new[] { "fr", "en", "es" })
        foreach (var theme in new[] { "light", "dark" })
        foreach (var size in new[] { (1000, 650), (1280, 800) })
        {
            // Three languages, two themes and two sizes give twelve windows. Language and theme
            // are applied before each window is created so it is built in that combination.
            L.Apply(language); Theme.Apply(theme); var w = scenario.CreateWindow("layout-" + language + theme + size.Item1, false); w.Width = size.Item1; w.Height = size.Item2; w.Show();
            w.AddImage(layoutPattern, "Synthetic layout", null);
            // Both the Adjust and Preferences commands must be inside the Tools menu, and the
            // capture footer must be at most 30 DIP tall.
            await w.RefreshEditedThumbnails(); w.UpdateLayout(); Check(w.ToolsMenu.Items.Contains(w.AdjustButton) && w.ToolsMenu.Items.Contains(w.PreferencesButton) && w.CaptureFooter.ActualHeight <= 30, "Tools menu routes and thin footer " + language + theme + size);
            // Opening the editor through the button, then waiting until it has stopped rendering
            // and has a preview, makes the layout measurements meaningful.
            Click(w.AdjustButton); var editor = w.OwnedWindows.OfType<AdjustmentWindow>().Single(); editor.Width = size.Item1; editor.Height = size.Item2; await Wait(() => !editor.Rendering && editor.Preview.Source is not null); editor.UpdateLayout();
            var side = editor.SideScroll; Check(side.ActualWidth >= 260 && side.ActualWidth <= 300, "compact controls width 260–300 DIP"); Check(editor.SaveButton.TranslatePoint(new Point(), editor).X > editor.CancelButton.TranslatePoint(new Point(), editor).X, "Save-and-close rightmost");
            // One DIP of slack in the extent check absorbs layout rounding.
            Check(side.ComputedVerticalScrollBarVisibility != Visibility.Visible && side.ExtentHeight <= side.ViewportHeight + 1, "default collapsed sections fit without unnecessary scrollbars"); Screenshot(editor, $"preview-reliability-editor-{language}-{theme}-{size.Item1}.png"); editor.Close();
            // The close action is queued before the click. If Preferences opens as a modal dialog,
            // the action runs inside that dialog's message loop, sets the flag and closes it, so
            // the click can return.
            var preferences = false; w.Dispatcher.BeginInvoke(new Action(() => { var p = w.OwnedWindows.OfType<PreferencesWindow>().Single(); preferences = true; p.Close(); }));
            Click(w.PreferencesButton); Check(preferences, "Tools menu opens Preferences window"); Check(w.FindName("OutputOptionsButton") is null && w._session.OutputVariant == "Current", "Tools has no output selector; saved Current is production default"); Screenshot(w, $"preview-reliability-main-{language}-{theme}-{size.Item1}.png"); w.Close();
        }
        Check(unhandled == 0, "zero DispatcherUnhandledException throughout live capture, races, failures and UI routes");
        // The report ends by listing the areas this synthetic run does not exercise.
        report.Add("NOT TESTED physical mouse/native capture, installed DSM discovery, real source, hardware, Romexis or installation. No desktop screenshots.");
        // The report is written only here, once all scenarios have run, and replaces any earlier
        // log of the same name.
        File.WriteAllLines(reportPath, report);
    }
}
