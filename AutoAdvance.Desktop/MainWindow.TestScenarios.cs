/*
 * Helper classes that drive MainWindow through scripted scenarios, plus the checks that decide
 * whether asynchronous work still applies. The scenario classes share one pattern: Check appends
 * PASS or FAIL to a report, and WaitUntil polls a predicate with a fixed retry budget. Renderer
 * and capture replacements return tasks that the scenario completes, so it controls when each
 * render or capture finishes. WorkerEventReceiver and ReceivedWorkerEvent move worker events onto
 * the window's dispatcher and drop events whose session or cycle is no longer current.
 * PreviewWorkCheck and EvictionFilter decide whether a preview job still matches the window state
 * and which cached thumbnails may be dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop
{
    public partial class MainWindow : Window
    {
        private sealed partial class ThumbnailScenario
        {
            /// <summary>
            /// Rewrites the whole report file after every entry, so the file holds every result up
            /// to the failing one if the run stops there; the throw ends the scenario at its first
            /// failed check.
            /// </summary>
            internal void Check(bool ok, string label)
            {
                report.Add((ok ? "PASS " : "FAIL ") + label);
                File.WriteAllLines(reportPath, report);
                if (!ok) throw new Exception(label);
            }

            internal async Task WaitUntil(Func<bool> condition)
            {
                // Up to 400 polls 25 ms apart, about ten seconds; the condition is then evaluated
                // once more and checked, so a condition that turns true on the last delay still
                // passes.
                for (int n = 0; n < 400 && !condition(); n++) await Task.Delay(25);
                Check(condition(), "bounded completion");
            }

            /// <summary>
            /// Single throws unless exactly one button on the canvas carries the item's slot
            /// number, and the unboxing cast throws if any button's Tag is not an int.
            /// </summary>
            internal Button SlotButton()
                => w.MouthCanvas.Children.OfType<Button>().Single(b => (int)b.Tag == item.Slot);

            internal BitmapSource SlotThumbnail()
            {
                // Forces a layout pass first so the button's template has produced its Image
                // before the visual tree is searched.
                w.UpdateLayout();
                return (BitmapSource)PreferencesTests.Visuals<Image>(SlotButton()).Single().Source;
            }

            /// <summary>
            /// Raises a synthetic double-click routed event directly on the button with timestamp
            /// 0; no real mouse input is involved, so handlers run synchronously here.
            /// </summary>
            internal void DoubleClickSlot()
                => SlotButton().RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Control.MouseDoubleClickEvent });

            internal bool EditorPreviewRendered() => !editor.Rendering && editor.Preview.Source is not null;

            internal bool EditorIdle() => !editor.Rendering;

            internal bool EditorIdleAfterEdit() => !editor.Rendering;

            internal bool EditorIdleAfterReset() => !editor.Rendering;

            internal void ClickOwnedDialogButton(string text)
            {
                // BeginInvoke queues the lookup and click instead of running them now, so the
                // dialog is searched for after the caller continues, for example after it has
                // opened a modal dialog whose own message loop then processes this queued action.
                // Single requires exactly one owned window and exactly one button whose content
                // equals the localized text.
                w.Dispatcher.BeginInvoke(new Action(() =>
                    ClickButton(PreferencesTests.Visuals<Button>(editor.OwnedWindows.Cast<Window>().Single())
                        .Single(b => Equals(b.Content, L.T(text))))));
            }

            internal bool EditorHidden() => !editor.IsVisible;

            /// <summary>
            /// Ignores every argument and returns the scenario's oldRevision task, so a render
            /// stays pending until the scenario completes that task.
            /// </summary>
            internal Task<BitmapSource> OldRevisionRenderer(string r, PoolImage i, ImageHistory h, CancellationToken t) => oldRevision.Task;

            internal bool EditorIdleAfterOldRevision() => !editor.Rendering;

            internal bool ThumbnailCached() => w._thumbnails.ContainsKey(item.Id);

            internal Task<BitmapSource> TransientFailureRenderer(string r, PoolImage i, ImageHistory h, CancellationToken t)
            {
                // tries is incremented before the comparison: the first call makes it 1 and fails,
                // and the second call makes it 2 and falls through to the real thumbnail renderer,
                // which simulates one transient error followed by success.
                if (++tries != 1) return EditedImages.ThumbnailAsync(r, i, h, t);
                return Task.FromException<BitmapSource>(new IOException("synthetic transient"));
            }

            internal Task<BitmapSource> PersistentFailureRenderer(string r, PoolImage i, ImageHistory h, CancellationToken t)
            {
                // Counts each attempt and fails every time, letting the scenario check how many
                // retries were made against a failure that never clears.
                tries++;
                return Task.FromException<BitmapSource>(new IOException("synthetic persistent"));
            }

            internal bool EditorPreviewRenderedAgain() => !editor.Rendering && editor.Preview.Source is not null;

            internal bool EditorIdleAfterReopen() => !editor.Rendering;

            internal void CloseOwnedWindow() => w.OwnedWindows.Cast<Window>().Single().Close();

            /// <summary>
            /// Reads the separate cache window's dictionary, not the main window w used by the
            /// other predicates.
            /// </summary>
            internal bool NotCached(PoolImage i) => !cache._thumbnails.ContainsKey(i.Id);

            internal bool IsEvictedSlot(Button b) => (int)b.Tag == evicted.Slot;

            internal Task<BitmapSource> GatedRenderer(string r, PoolImage i, ImageHistory h, CancellationToken t)
            {
                // Every call returns the same gate task, so all renders started before the gate
                // opens complete together when the scenario completes it; calls records how many
                // were started.
                calls++;
                return gate.Task;
            }
        }

        /// <summary>
        /// Captures the session and capture cycle that were current when the worker started, so
        /// events can later be matched against the window's current state.
        /// </summary>
        private sealed class WorkerEventReceiver
        {
            public CaptureSession receivingSession;
            public string receivingCycle;
            public MainWindow owner;

            internal void Receive(JsonElement evt)
            {
                // Clone copies the element out of its JsonDocument, so it stays readable after the
                // worker's document is disposed or reused.
                var received = new ReceivedWorkerEvent { receiver = this, copy = evt.Clone() };
                // On the UI thread the event is delivered directly; from any other thread Invoke
                // blocks the worker until delivery has run on the dispatcher, which keeps events
                // in the order they were emitted.
                if (owner.Dispatcher.CheckAccess())
                {
                    received.Deliver();
                    return;
                }
                owner.Dispatcher.Invoke(received.Deliver);
            }
        }

        private sealed class ReceivedWorkerEvent
        {
            public JsonElement copy;
            public WorkerEventReceiver receiver;

            internal void Deliver()
            {
                var owner = receiver.owner;
                // An event is passed on only if the window is open, the session is the same
                // instance and the cycle string is unchanged; events from an earlier capture or a
                // replaced session are dropped silently.
                if (!owner._closed && ReferenceEquals(owner._session, receiver.receivingSession) && owner._cycle == receiver.receivingCycle)
                    owner.WorkerEvent(copy);
            }
        }

        private sealed class SessionScenario
        {
            public List<string> report;
            public string reportPath;
            public string input;
            public ImageMetadata metadata;
            public string root;
            public string oldest;
            public MainWindow startup;
            public string legacyRoot;
            public TwainSource exactSource;
            public MainWindow capture;
            public int captureCalls;
            public MainWindow w;
            public AdjustmentWindow failedEditor;
            public AdjustmentWindow editor;

            internal void Check(bool ok, string message)
            {
                report.Add((ok ? "PASS " : "FAIL ") + message);
                File.WriteAllLines(reportPath, report);
                if (!ok) throw new Exception(message);
            }

            /// <summary>
            /// Any exception, of any type, counts as the expected throw.
            /// </summary>
            internal void CheckThrows(Action action, string message)
            {
                var threw = false;
                try { action(); }
                catch { threw = true; }
                Check(threw, message);
            }

            internal async Task WaitUntil(Func<bool> condition)
            {
                // Up to 500 polls 20 ms apart, about ten seconds, followed by one final check.
                for (int n = 0; n < 500 && !condition(); n++) await Task.Delay(20);
                Check(condition(), "bounded async completion");
            }

            internal async Task<string> CreateExportedSession(string store)
            {
                // The session is disposed when the method returns, after its root path has been
                // read, so callers receive only the folder of a finished, exported session.
                using var session = new CaptureSession(store, DentalTemplates.Bitewings());
                session.UseCurrentOutput();
                session.AddFile(input, metadata, "SYNTHETIC");
                await EditedImages.ExportCurrent(session, Path.Combine(root, "exports"));
                return session.Root;
            }

            internal void RecoverOldest()
            {
                // Opens the recovered session and disposes it at once; only the side effects of
                // recovery on disk are exercised.
                using (CaptureSession.Recover(oldest)) { }
            }

            /// <summary>
            /// Reports false while RecoveryWork has not been assigned yet, so waiting on this also
            /// covers the time before startup begins recovery.
            /// </summary>
            internal bool StartupRecoveryFinished() => startup.RecoveryWork?.IsCompleted ?? false;

            internal void RecoverLegacy()
            {
                using (CaptureSession.RecoverCurrent(legacyRoot)) { }
            }

            internal Task<IReadOnlyList<TwainSource>> ExactSourceEnumeration()
                => Task.FromResult<IReadOnlyList<TwainSource>>([exactSource]);

            internal bool CaptureSeesExactSource() => capture._sources.Available.Contains(exactSource);

            /// <summary>
            /// Stands in for the capture worker: it copies the input into the window's current
            /// cycle folder under a unique name, then emits an image event and a success completion
            /// synchronously on the calling thread, and returns exit code 0.
            /// </summary>
            internal Task<int> SyntheticCapture(Action<JsonElement> emit)
            {
                captureCalls++;
                // The cycle folder may not exist yet, and File.Copy needs the directory in place.
                Directory.CreateDirectory(capture._cycle);
                var path = Path.Combine(capture._cycle, Guid.NewGuid().ToString("N") + ".png");
                File.Copy(input, path);
                emit(JsonSerializer.SerializeToElement(new { type = "image", data = new { path, bitDepth = 8 } }));
                emit(JsonSerializer.SerializeToElement(new { type = "complete", data = new { outcome = "success", count = 1 } }));
                return Task.FromResult(0);
            }

            internal bool CaptureIdle() => !capture._busy;

            internal async Task CheckProductionDone(byte[] expected, string label)
            {
                // A new uniquely named export folder per call keeps earlier runs' provenance.json
                // files from matching the search below.
                w._testExport = Path.Combine(root, "done-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(w._testExport);
                w.ExportButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitUntil(() => !w._busy);
                // Single requires the export to have produced exactly one provenance file anywhere
                // under the folder.
                var provenancePath = Directory.GetFiles(w._testExport, "provenance.json", SearchOption.AllDirectories).Single();
                using var provenance = JsonDocument.Parse(File.ReadAllText(provenancePath));
                var folder = Path.GetDirectoryName(provenancePath)!;
                var file = provenance.RootElement.GetProperty("images")[0].GetProperty("file").GetString()!;
                var frame = BrokerConnection.DeliveryFrame(Path.Combine(folder, file));
                var pixel = new byte[3];
                // This overload copies the whole frame, so the three-byte buffer fits only a
                // one-pixel image at three bytes per pixel; a larger fixture would throw here
                // instead of comparing.
                frame.CopyPixels(pixel, 3, 0);
                Check(pixel.SequenceEqual(expected), label + ": production Done exact saved full-resolution pixels");
                Check(provenance.RootElement.GetProperty("basis").GetString() == "Current", "production provenance Current");
            }

            internal bool FailedEditorIdle() => !failedEditor.Rendering;

            internal bool FailedEditorIdleAgain() => !failedEditor.Rendering;

            internal bool EditorIdle() => !editor.Rendering;

            internal bool EditorIdleAfterEdit() => !editor.Rendering;

            internal bool EditorIdleAfterReset() => !editor.Rendering;

            internal bool EditorIdleAfterReopen() => !editor.Rendering;

            internal bool EditorHidden() => !editor.IsVisible;
        }

        private sealed class EditorProbe
        {
            public AdjustmentWindow ed;

            /// <summary>
            /// Lets the editor's idle state be passed to WaitUntil as a method group.
            /// </summary>
            internal bool Idle() => !ed.Rendering;
        }

        private sealed class PreviewRaceScenario
        {
            public int unhandled;
            public List<string> report;
            public string reportPath;
            public string root;
            public TwainSource source;
            public string[] fixtures;
            public List<(TaskCompletionSource<BitmapSource>, BitmapSource)> pending;
            public MainWindow race;
            public PoolImage first;
            public BitmapSource heldFrame;
            public TaskCompletionSource<BitmapSource> held;

            /// <summary>
            /// Counts and logs dispatcher exceptions by type name only, so the report shows that
            /// one escaped even when the scenario's own checks pass.
            /// </summary>
            internal void RecordUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
            {
                unhandled++;
                report.Add("FAIL DispatcherUnhandledException " + e.Exception.GetType().Name);
                File.WriteAllLines(reportPath, report);
            }

            internal void Check(bool value, string name)
            {
                report.Add((value ? "PASS " : "FAIL ") + name);
                File.WriteAllLines(reportPath, report);
                if (!value) throw new Exception(name);
            }

            internal async Task WaitUntil(Func<bool> condition)
            {
                for (int n = 0; n < 400 && !condition(); n++) await Task.Delay(25);
                Check(condition(), "bounded asynchronous completion");
            }

            /// <summary>
            /// Each label gets its own config file and session folder, so windows created in one
            /// scenario do not share settings or sessions.
            /// </summary>
            internal MainWindow CreateWindow(string label, bool preset = false)
            {
                var config = Path.Combine(root, label + ".json");
                var settings = new BrokerSettings { RelaunchSeconds = 1 };
                if (preset)
                    settings.CapturePresets = [new CapturePreset(source, Guid.NewGuid(), [ImageOperation.Create("brightness", 20, "manual")])];
                CaptureSession.AtomicJson(config, settings);
                // The enumeration delegate always yields the single scenario source.
                return new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([source]), config, Path.Combine(root, label)) { Width = 1000, Height = 650 };
            }

            internal async Task<BitmapSource> PendingRenderer(string rootPath, PoolImage image, ImageHistory history, CancellationToken token)
            {
                // The real thumbnail is rendered with no cancellation token, then parked in
                // pending until the scenario completes its completion source with the frame or
                // something else, which makes render order and timing scriptable.
                var frame = await EditedImages.ThumbnailAsync(rootPath, image, history, default);
                // RunContinuationsAsynchronously keeps the window's continuation from running
                // inline inside the scenario's SetResult call.
                var completion = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                pending.Add((completion, frame));
                return await completion.Task;
            }

            internal bool OnePending() => pending.Count == 1;

            internal bool TwoPending() => pending.Count == 2;

            /// <summary>
            /// An empty preview state string is treated as meaning the first image's preview has
            /// been cleared.
            /// </summary>
            internal bool FirstPreviewCleared() => race.PreviewState(first) == "";

            /// <summary>
            /// Requires both a source and full opacity, so a faded or placeholder preview does not
            /// count as shown.
            /// </summary>
            internal bool SelectedPreviewShown() => race.SelectedPreview.Source is not null && race.SelectedPreview.Opacity == 1;

            internal bool SelectedPreviewFailed() => Equals(AutomationProperties.GetHelpText(race.SelectedPreview), L.T("PreviewFailed"));

            /// <summary>
            /// A redacted line must carry the image id and thread fields but must not contain the
            /// scenario root path or any .bmp file name.
            /// </summary>
            internal bool IsRedactedDiagnostic(string line)
                => line.Contains("imageID=") && line.Contains("uiThread=") && line.Contains("renderThread=") && line.Contains("methods=") && !line.Contains(root) && !line.Contains(".bmp");

            internal async Task<BitmapSource> FirstHeldRenderer(string rootPath, PoolImage image, ImageHistory history, CancellationToken token)
            {
                // Each held renderer overwrites heldFrame and held, so only the most recent render
                // can be released; earlier held tasks stay pending unless the scenario completed
                // them before.
                heldFrame = await EditedImages.ThumbnailAsync(rootPath, image, history, default);
                held = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                return await held.Task;
            }

            /// <summary>
            /// True from the first held render onward, since held is never reset to null within
            /// this class.
            /// </summary>
            internal bool FirstHeld() => held != null;

            internal bool IsFirst(PoolImage i) => i.Id == first.Id;

            internal async Task<BitmapSource> SecondHeldRenderer(string rootPath, PoolImage image, ImageHistory history, CancellationToken token)
            {
                heldFrame = await EditedImages.ThumbnailAsync(rootPath, image, history, default);
                held = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                return await held.Task;
            }

            internal bool IsFirstForSecond(PoolImage i) => i.Id == first.Id;

            internal bool SecondHeld() => held != null;

            internal bool IsFirstAfterSecond(PoolImage i) => i.Id == first.Id;

            internal async Task<BitmapSource> ThirdHeldRenderer(string rootPath, PoolImage image, ImageHistory history, CancellationToken token)
            {
                heldFrame = await EditedImages.ThumbnailAsync(rootPath, image, history, default);
                held = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                return await held.Task;
            }

            internal bool IsFirstForThird(PoolImage i) => i.Id == first.Id;

            internal bool ThirdHeld() => held != null;

            internal async Task<BitmapSource> FourthHeldRenderer(string rootPath, PoolImage image, ImageHistory history, CancellationToken token)
            {
                heldFrame = await EditedImages.ThumbnailAsync(rootPath, image, history, default);
                held = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                return await held.Task;
            }

            internal bool FourthHeld() => held != null;

            internal async Task<BitmapSource> FifthHeldRenderer(string rootPath, PoolImage image, ImageHistory history, CancellationToken token)
            {
                heldFrame = await EditedImages.ThumbnailAsync(rootPath, image, history, default);
                held = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                return await held.Task;
            }

            internal bool FifthHeld() => held != null;
        }

        private sealed class CaptureCycleScenario
        {
            public MainWindow w;
            public int starts;
            public int callbackThread;
            public TaskCompletionSource[] arrived;
            public TaskCompletionSource[] release;
            public PreviewRaceScenario scenario;

            internal bool SourceListed() => w.SourceBox.Items.Contains(scenario.source);

            internal async Task<int> SyntheticCapture(Action<JsonElement> emit)
            {
                // starts counts every invocation; the first three calls use fixtures 0, 1 and 2,
                // and the fourth and later calls take the cancellation branch.
                var cycle = starts++;
                if (cycle >= 3)
                {
                    // From the fourth call on, a cancelled completion with count 0 is emitted from
                    // a thread-pool thread and exit code 2 is returned.
                    await Task.Run(() => emit(JsonSerializer.SerializeToElement(new { type = "complete", data = new { outcome = "cancelled", count = 0 } })));
                    return 2;
                }
                Directory.CreateDirectory(w._cycle);
                var path = Path.Combine(w._cycle, "synthetic.bmp");
                File.Copy(scenario.fixtures[cycle], path);
                // Emits the identical image event twice from a thread-pool thread, exercising
                // duplicate delivery and cross-thread marshalling; callbackThread records which
                // thread emitted.
                await Task.Run(() =>
                {
                    callbackThread = Environment.CurrentManagedThreadId;
                    var image = JsonSerializer.SerializeToElement(new { type = "image", data = new { path, bitDepth = 24 } });
                    emit(image);
                    emit(image);
                });
                // Signals that cycle's images have arrived, then waits on release so the scenario
                // can act while the capture is still in progress before completion is emitted.
                arrived[cycle].SetResult();
                await release[cycle].Task;
                await Task.Run(() => emit(JsonSerializer.SerializeToElement(new { type = "complete", data = new { outcome = "success", count = 1 } })));
                return 0;
            }

            internal bool PreviewShown() => w.SelectedPreview.Source is not null && w.SelectedPreview.Opacity == 1;
        }

        private sealed class RecipeProbe
        {
            public PoolImage item;
            public CaptureCycleScenario cycle;

            /// <summary>
            /// True once a thumbnail recipe has been stored for the item in the cycle's window.
            /// </summary>
            internal bool RecipeStored() => cycle.w._thumbnailRecipes.ContainsKey(item.Id);
        }

        private sealed class ReportScenario
        {
            public List<string> report;

            /// <summary>
            /// Unlike the other scenarios, this report is kept in memory only and never written to
            /// a file.
            /// </summary>
            internal void Check(bool ok, string text)
            {
                report.Add((ok ? "PASS " : "FAIL ") + text);
                if (!ok) throw new Exception(text);
            }

            internal async Task WaitUntil(Func<bool> done)
            {
                // Up to 200 polls 20 ms apart, about four seconds.
                for (int n = 0; n < 200 && !done(); n++) await Task.Delay(20);
                Check(done(), "bounded completion");
            }
        }

        private sealed class WorkflowScenario
        {
            public List<string> report;
            public MainWindow w;
            public PoolImage[] original;
            public PoolImage img;

            internal void Check(bool value, string name)
            {
                // Throws before recording, so only passing checks ever appear in this report.
                if (!value) throw new Exception("Workflow WPF: " + name);
                report.Add("PASS " + name);
            }

            internal Button SlotButton(int n) => w.MouthCanvas.Children.OfType<Button>().Single(b => (int)b.Tag == n);

            internal bool IsFirstOriginal(PoolImage i) => i.Id == original[0].Id;

            internal bool IsSecondOriginal(PoolImage i) => i.Id == original[1].Id;

            internal bool IsImage(PoolImage i) => i.Id == img.Id;

            internal bool IsImageAfterMove(PoolImage i) => i.Id == img.Id;

            internal bool IsImageAfterEdit(PoolImage i) => i.Id == img.Id;

            internal void ConfirmOwnedDialog()
            {
                // Searches the visuals under the dialog's content rather than the window itself,
                // requiring exactly one owned window and exactly one button labelled with the
                // localized Yes.
                PreferencesTests.Visuals<Button>((DependencyObject)w.OwnedWindows.Cast<Window>().Single().Content)
                    .Single(b => Equals(b.Content, L.T("Yes")))
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            internal bool IsOtherImage(PoolImage i) => i.Id != img.Id;

            internal bool IsImageAfterConfirm(PoolImage i) => i.Id == img.Id;

            internal bool IsImageAfterReload(PoolImage i) => i.Id == img.Id;

            internal bool IsSecondOriginalAfterReload(PoolImage i) => i.Id == original[1].Id;

            internal bool HashMatches(PoolImage i)
                => i.Sha256 == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(CaptureSession.SafeFile(w._session.Root, i.FileName))));

            internal bool IsImageAtEnd(PoolImage i) => i.Id == img.Id;
        }

        private sealed class PreviewWorkCheck
        {
            public MainWindow owner;
            public CaptureSession session;
            public PreviewWork work;
            public PoolImage image;

            internal bool StillCurrent()
                => !owner._closed && ReferenceEquals(session, owner._session) && !work.Cancel.IsCancellationRequested
                   && ReferenceEquals(owner._thumbnailWork.GetValueOrDefault(image.Id), work)
                   && session.Images.Any(MatchesWork);

            /// <summary>
            /// The key is recomputed from the image's current history, so an edit made after the
            /// work started changes the key and makes this false even though the id still matches.
            /// </summary>
            internal bool MatchesWork(PoolImage i) => i.Id == image.Id && owner.PreviewKey(i, session.History(i.Id)) == work.Key;
        }

        private sealed class EvictionFilter
        {
            public HashSet<Guid> relevant;
            public PreviewWorkCheck check;

            /// <summary>
            /// A cached thumbnail may be dropped unless it belongs to the image being rendered or
            /// its id is in the relevant set.
            /// </summary>
            internal bool IsEvictable(Guid id) => id != check.image.Id && !relevant.Contains(id);
        }

        private sealed partial class StartupScenario
        {
            public List<string> report;
            public string config;
            public string root;
            public TwainSource source;
            public TaskCompletionSource<IReadOnlyList<TwainSource>> pending;
            public MainWindow window;

            internal void Check(bool result, string name)
            {
                // Throws before recording, so the report lists passes only.
                if (!result) throw new Exception(name);
                report.Add("PASS " + name);
            }

            internal MainWindow CreateWindow(Func<Task<IReadOnlyList<TwainSource>>> enumeration)
                => new MainWindow(null, enumeration, config, Path.Combine(root, "sessions")) { Width = 1000, Height = 650 };

            internal Task<IReadOnlyList<TwainSource>> SourceEnumeration()
                => Task.FromResult<IReadOnlyList<TwainSource>>([source]);

            internal Task<IReadOnlyList<TwainSource>> SourceEnumerationAgain()
                => Task.FromResult<IReadOnlyList<TwainSource>>([source]);

            /// <summary>
            /// Returns the scenario's pending task, so startup can be observed while source
            /// enumeration has not finished, until the scenario completes it.
            /// </summary>
            internal Task<IReadOnlyList<TwainSource>> PendingEnumeration() => pending.Task;
        }
    }
}
