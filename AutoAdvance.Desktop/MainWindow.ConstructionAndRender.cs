/*
 * Builds the main window, redraws the capture session as slot buttons, and manages the edited
 * preview of the selected image. The constructor loads settings, templates and sources, starts a
 * session, and wires the close, load and keyboard handlers. Render is the central redraw: it
 * reconciles previews, starts an asynchronous edited preview for the selection, and rebuilds every
 * slot button on the mouth canvas and the overflow panel. UpdatePreviewCard patches only one card.
 * Preview renders use a cancellation source, a generation counter and a content key so that stale
 * results are dropped. Two self-check routines exercise host ownership and an empty Done, throw on
 * the first failed check, and write PASS reports under the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refreshes the body of the card buttons for one image without a full Render. It does
        /// nothing if the id is no longer in the session.
        /// </summary>
        private void UpdatePreviewCard(Guid id)
        {
            Dispatcher.VerifyAccess();
            PoolImage? item = _session.Images.FirstOrDefault(i => i.Id == id);
            if (item == null)
            {
                return;
            }
            // Both containers are searched because a slot's button can sit on the mouth canvas or
            // in the overflow panel. The cast below assumes every Button here has an int slot in
            // its Tag.
            Button[] matches = [.. MouthCanvas.Children.OfType<Button>(),
                .. SlotsPanel.Children.OfType<Button>()];
            foreach (Button button in matches.Where(
                b => (int)b.Tag! == item.Slot))
            {
                if (button.Content is Grid grid)
                {
                    // Row 1 of a card grid holds the body. The old body is removed first so that
                    // bodies do not pile up in the same cell.
                    FrameworkElement? old = grid.Children.OfType<FrameworkElement>()
                        .FirstOrDefault(c => Grid.GetRow(c) == 1);
                    if (old != null)
                    {
                        grid.Children.Remove(old);
                    }
                    FrameworkElement preview = PreviewCardBody(item, item.Slot);
                    Grid.SetRow(preview, 1);
                    grid.Children.Add(preview);
                }
            }
        }
        /// <summary>
        /// With no image, returns placeholder text: "Next" when the slot equals NextSlot, otherwise
        /// "Empty". With an image, it shows the cached thumbnail if there is one, and overlays any
        /// state text.
        /// </summary>
        private FrameworkElement PreviewCardBody(PoolImage? item, int slot)
        {
            if (item == null)
            {
                return new TextBlock
                {
                    Text = slot == _session.NextSlot ? L.T("Next") : L.T("Empty"),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
            }
            Grid grid = new();
            // An empty state string means there is nothing to report, so the thumbnail stays at
            // full opacity and no overlay is added. Any state text dims the thumbnail to 0.45.
            string state = PreviewState(item);
            if (_thumbnails.TryGetValue(item.Id, out ImageSource? thumb))
            {
                grid.Children.Add(new Image
                {
                    Source = thumb,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 5, 0, 5),
                    Opacity = state.Length == 0 ? 1 : .45
                });
            }
            if (state.Length > 0)
            {
                grid.Children.Add(new TextBlock
                {
                    Text = state,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Theme.Brush("Card"),
                    Foreground = Theme.Brush("Text")
                });
            }
            return grid;
        }
        /// <summary>
        /// Render calls this without awaiting, so every exception is caught here. Errors after the
        /// window closes are dropped. With no image, Guid.Empty is logged as the id.
        /// </summary>
        private async Task SelectedEditedPreview(PoolImage? image)
        {
            try { await SelectedEditedPreviewCore(image); }
            catch (Exception ex)
            { if (!_closed) { PreviewError("selected-setup", image?.Id ?? Guid.Empty, ex); } }
        }

        private async Task SelectedEditedPreviewCore(PoolImage? image)
        {
            Dispatcher.VerifyAccess();
            CaptureSession session = _session;
            ImageHistory? history = image == null ? null : session.History(image.Id);
            string? key = image == null ? null : PreviewKey(image, history);
            // An equal key means the visible preview already matches, including both being null.
            // Repeated Render calls then start no new work.
            if (key == _selectedPreviewKey) { return; }
            // The previous render is cancelled, and the generation is bumped. This marks older
            // renders stale even if they finish despite the token.
            _previewCancel?.Cancel();
            _previewCancel = new();
            CancellationToken token = _previewCancel.Token;
            long generation = ++_previewGeneration;
            _selectedPreviewKey = key;
            // The bitmap is cleared only when a different image is selected. For new edits on the
            // same image, the old bitmap stays visible at 0.45 until the new one arrives.
            if (image?.Id != _selectedPreviewImage) { SelectedPreview.Source = null; }
            _selectedPreviewImage = image?.Id;
            if (image == null) { return; }
            SelectedPreview.Opacity = .45;
            AutomationProperties.SetHelpText(SelectedPreview, L.T("PreviewPending"));
            try
            {
                BitmapSource result = await EditedImages.PreviewAsync(session.Root, image, history, token);
                // The result is shown only if all of these hold: no newer request was made, the
                // window is open, the session was not replaced, the image is still selected, and
                // its current key still equals the one rendered. An edit made during the render
                // changes the key, so that result is discarded.
                if (generation == _previewGeneration && !_closed && ReferenceEquals(session, _session) &&
                    _selected == image.Id &&
                    session.Images.Any(i => i.Id == image.Id &&
                        PreviewKey(i, session.History(i.Id)) == key))
                {
                    SelectedPreview.Source = result;
                    SelectedPreview.Opacity = 1;
                    SelectedPreview.ToolTip = null;
                    SelectedPreview.ClearValue(AutomationProperties.HelpTextProperty);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only the latest request reports a failure, so a stale failing render cannot
                // overwrite the help text of a newer one.
                if (generation == _previewGeneration && !_closed)
                {
                    AutomationProperties.SetHelpText(SelectedPreview, L.T("PreviewFailed"));
                    PreviewError("selected", image.Id, ex);
                }
            }
        }
        /// <summary>
        /// Writes one log line with the stage, the id as 32 hex digits, the RenderThread value
        /// stored in the exception's Data, and the current and UI thread ids. It also records the
        /// exception type and the stack-trace methods joined by " &gt; ". A null frame array yields
        /// an empty chain.
        /// </summary>
        private void PreviewError(string stage, Guid id, Exception ex)
        {
            Dispatcher.VerifyAccess();
            Status(L.T("PreviewFailed"));
            string methods = string.Join(" > ",
                new System.Diagnostics.StackTrace(ex).GetFrames()?
                .Select(f => f.GetMethod()).Where(m => m != null)
                .Select(m => m!.DeclaringType?.FullName + "." + m.Name) ?? []);
            Log($"PREVIEW_ERROR stage={stage} imageID={id:N} renderThread={ex.Data["RenderThread"]} thread={Environment.CurrentManagedThreadId} uiThread={Dispatcher.Thread.ManagedThreadId} type={ex.GetType().Name} methods={methods}");
        }
        /// <summary>
        /// Runs the ownership check first, then opens a standalone window with no broker and an
        /// empty source list. Passing an enumerator puts the window in testing mode.
        /// </summary>
        internal static async Task RunInteropUiTests()
        {
            CheckHostOwnership();
            MainWindow window = new(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([]));
            window.Show();
            await window.CheckEmptyDone("standalone");
        }
        /// <summary>
        /// Uses a hidden 1×1 tool window as the parent. Attach must reject a zero handle, malformed
        /// text, process "0" and a mismatched process id. It must accept the real pair, keep the
        /// WPF owner after Show, and refuse the handle once the parent has closed.
        /// </summary>
        private static void CheckHostOwnership()
        {
            List<string> report = [];
            void Check(bool result, string message)
            {
                if (!result)
                {
                    throw new Exception(message);
                }
                report.Add("PASS " + message);
            }
            Window parent = new()
            {
                Width = 1, Height = 1, ShowInTaskbar = false,
                WindowStyle = WindowStyle.ToolWindow
            };
            IntPtr owner = new System.Windows.Interop.WindowInteropHelper(parent).EnsureHandle();
            // The handle is passed as unsigned decimal text in the invariant culture, the form
            // every Attach call here uses.
            string handle = ((ulong)owner).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string process = Environment.ProcessId.ToString();
            Window child = new() { Width = 1, Height = 1, ShowInTaskbar = false };
            Check(!HostWindow.Attach(child, "0", process), "null host window ignored");
            Check(!HostWindow.Attach(child, "invalid", process),
                "malformed host window ignored");
            Check(!HostWindow.Attach(child, handle, "0"),
                "missing parent process rejected");
            Check(!HostWindow.Attach(child, handle,
                (Environment.ProcessId + 1).ToString()),
                "reused handle with different process rejected");
            Check(HostWindow.Attach(child, handle, process),
                "live parent accepted before showing broker");
            child.Show();
            Check(new System.Windows.Interop.WindowInteropHelper(child).Owner == owner,
                "actual WPF owner retained after Show");
            child.Close();
            parent.Close();
            Window late = new();
            Check(!HostWindow.Attach(late, handle, process), "closed parent ignored");
            late.Close();
            File.WriteAllLines(Path.Combine(Paths.Data,
                "host-window-ownership.txt"), report);
        }
        /// <summary>
        /// Checks that an empty session can finish. Done must be enabled when idle, disabled while
        /// busy, and ignored if clicked while busy. After a real click it must close the window and
        /// leave only session.json behind.
        /// </summary>
        private async Task CheckEmptyDone(string mode)
        {
            List<string> report = [];
            void Check(bool result, string message)
            {
                if (!result)
                {
                    throw new Exception(message);
                }
                report.Add("PASS " + message);
            }
            // Waits 150 ms on the dispatcher before any state is inspected.
            await Task.Delay(150);
            // The root is captured now because the session is disposed when the window closes, and
            // its files are checked afterwards.
            string sessionRoot = _session.Root;
            Check(_session.Images.Count == 0 && ExportButton.IsEnabled,
                "empty Done enabled " + mode);
            Busy(true);
            Render();
            Check(!ExportButton.IsEnabled, "Done unavailable while capture is active");
            ExportButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(!_closed, "routed Done cannot close an active acquisition");
            Busy(false);
            Render();
            Check(ExportButton.IsEnabled, "Done available after Stop/busy completion");
            // Use the actual routed button, not the lifetime test seam directly.
            ExportButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Completes only when the Closed handler resolves the lifetime source, so the checks
            // below see the closed state.
            await BrokerLifetime;
            Check(_closed && !IsVisible, "empty Done actually closes window " + mode);
            // In standalone mode _broker is null, so Sent != true holds. The file check confirms
            // that no delivery was written.
            Check(_broker?.Sent != true &&
                !File.Exists(Path.Combine(sessionRoot, "delivery.json")),
                "empty Done announces no image queue or delivery");
            Check(File.Exists(Path.Combine(sessionRoot, "session.json")),
                "empty session metadata retained");
            File.WriteAllLines(Path.Combine(Paths.Data,
                "empty-done-" + mode + ".txt"), report);
        }
        /// <summary>
        /// Resolved by the Closed handler through TrySetResult, so awaiting it waits for full
        /// teardown.
        /// </summary>
        internal Task BrokerLifetime => _brokerLifetime.Task;
        /// <summary>
        /// Sets the stop flag, asks the worker to stop, disposes the broker and updates the status.
        /// The window itself stays open.
        /// </summary>
        internal void HostDisconnected()
        {
            _stop = true;
            _worker.RequestStop();
            _broker?.Dispose();
            Status(L.T("HostStopped"));
        }
        private static string Simulation => L.T("Simulation");
        public MainWindow() : this(null) { }

        /// <summary>
        /// Reads the assembly's informational version. Single throws unless exactly one such
        /// attribute exists.
        /// </summary>
        internal static string BuildLabel => typeof(MainWindow).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .Cast<AssemblyInformationalVersionAttribute>().Single().InformationalVersion;

        /// <summary>
        /// Order matters here. Named controls exist only after InitializeComponent. Settings must
        /// load before SourceSelection uses them. Templates must load before NewSession reads
        /// ChosenTemplate, and Log writes into the session root. Testing mode is on with the
        /// --ui-test argument or when an enumerator override is given.
        /// </summary>
        internal MainWindow(BrokerConnection? broker, Func<Task<IReadOnlyList<TwainSource>>>? enumerate = null,
            string? settingsPath = null, string? sessionsPath = null)
        {
            _broker = broker;
            _enumerateOverride = enumerate;
            _settingsPath = settingsPath ?? Paths.Settings;
            _sessionsPath = sessionsPath ?? Path.Combine(Paths.Data, "sessions");
            _testing = Environment.GetCommandLineArgs().Contains("--ui-test") ||
                enumerate != null;
            InitializeComponent();
            InitializeWorkspace();
            InitializeOrganization();
            Title = "AutoAdvance";
            BuildText.Text = BuildLabel + " · Jordan Vale";
            _settings = BrokerSettings.Load(_settingsPath);
            AutoStopBox.IsChecked = _settings.StopWhenTemplateFull;
            // Source choices are saved by writing the settings JSON atomically to the same
            // settings path.
            _sources = new SourceSelection(_settings, cfg => CaptureSession.AtomicJson(_settingsPath, cfg));
            LoadTemplates();
            PopulateSources();
            NewSession();
            InitializeRecovery(sessionsPath);
            Closing += OnClosing;
            MouthFit.SizeChanged += (_, _) => FitText();
            // Discovery runs outside testing, or in testing only through the supplied override.
            Loaded += async (_, _) =>
            {
                // Automated UI tests must never invoke real hardware discovery.
                if (!_testing || _enumerateOverride != null)
                { await DiscoverSources(); }
            };
            // Keeps the window inside the work area with a 24-pixel margin.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
            Closed += (_, _) =>
            {
                // _closed is set first so that pending preview continuations, Render and error
                // logging stop touching the UI. BrokerLifetime completes last, after the session
                // is disposed and recovery is scheduled.
                _closed = true;
                CancelPreviews(); _sources.Close(); _discoveryWorker.KillOwnWorker();
                _session.Dispose(); ScheduleRecovery();
                _brokerLifetime.TrySetResult();
            };
            ConnectionText.Text = broker == null ? L.T("Standalone") : L.T("Connected");
            PreviewKeyDown += async (_, e) =>
            {
                // Keys are ignored when already handled or when the event source or the focused
                // element owns keyboard input.
                if (e.Handled || ImageViewport.InputOwnsKeys(e.OriginalSource) ||
                    ImageViewport.InputOwnsKeys(Keyboard.FocusedElement))
                { return; }
                if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.None)
                {
                    AdjustClick(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }
                // Escape first cancels a pending move. Only when no move is pending does it stop
                // capture.
                if (e.Key == Key.Escape && _placement != null)
                {
                    _placement = null;
                    Render();
                    Status(L.T("MoveCancelled"));
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    StopClick(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                if (e.Key == Key.F5 && !_busy)
                {
                    // Handled is set before the await, because event routing has finished by the
                    // time the capture loop returns.
                    e.Handled = true; await CaptureLoop();
                }
                if (e.Key == Key.Delete && !_busy)
                {
                    Delete(false); e.Handled = true;
                }
            };
        }
        /// <summary>
        /// Falls back to the bitewings template when the selection is empty or not a
        /// DentalTemplate.
        /// </summary>
        private DentalTemplate ChosenTemplate =>
            TemplateBox.SelectedItem as DentalTemplate ?? DentalTemplates.Bitewings();
        /// <summary>
        /// Built-in templates are listed before saved ones. The requested id is reselected, or else
        /// the first entry. _loadingTemplate marks this repopulation while the selection changes.
        /// </summary>
        private void LoadTemplates(string? selectId = null)
        {
            _loadingTemplate = true;
            TemplateBox.Items.Clear();
            foreach (var item in DentalTemplates.All().Concat(_templates.List()))
            { TemplateBox.Items.Add(item); }
            TemplateBox.SelectedItem =
                TemplateBox.Items.Cast<DentalTemplate>().FirstOrDefault(t => t.Id == selectId) ??
                TemplateBox.Items[0];
            _loadingTemplate = false;
        }
        private void ManageTemplatesClick(object sender, RoutedEventArgs e)
        {
            if (!CanOrganize)
            {
                return;
            }
            TemplateEditor dialog = new(_templates, ChosenTemplate) { Owner = this };
            dialog.ShowDialog();
            // The reloaded template is applied only to an empty session, matching the rule that
            // TemplateBox is enabled only when no images exist.
            if (_session.Images.Count == 0)
            {
                LoadTemplates(ChosenTemplate.Id);
                _session.SetTemplate(ChosenTemplate);
                Render();
            }
        }

        private void PreferencesClick(object sender, RoutedEventArgs e)
        {
            if (_busy || _delivering || Editing || ConfigEditing)
            {
                return;
            }
            PreferencesWindow dialog = new(_settings, _settingsPath) { Owner = this };
            dialog.ShowDialog();
        }
        /// <summary>
        /// Does nothing if an open editor refuses to close. Otherwise it disposes the old session,
        /// schedules recovery, and clears all per-session caches before the first Render.
        /// </summary>
        private void NewSession()
        {
            if (!CloseEditors())
            {
                return;
            }
            CancelPreviews();
            _session?.Dispose();
            ScheduleRecovery();
            _session = new CaptureSession(_sessionsPath, ChosenTemplate);
            _session.UseCurrentOutput();
            _selected = null; _placement = null;
            _thumbnails.Clear(); _thumbnailRecipes.Clear(); _receivedPaths.Clear(); Render();
            Status(L.T("NewReady")); Log("BATCH_NEW delivery_ready=false");
        }
        private void Log(string text)
        {
            Dispatcher.VerifyAccess();
            // Each line is appended to the session's events.log, so a session must exist before
            // the first Log call.
            string line = $"{DateTime.Now:HH:mm:ss} {text}";
            LogBox.AppendText(line + Environment.NewLine);
            LogBox.ScrollToEnd();
            // Past 50,000 characters only the last 30,000 are kept. For example, 50,010 characters
            // shrink to 30,000.
            if (LogBox.Text.Length > 50_000)
                LogBox.Text = LogBox.Text[^30_000..];
            File.AppendAllText(Path.Combine(_session!.Root, "events.log"), line + Environment.NewLine);
        }
        private void Status(string message)
        {
            Dispatcher.VerifyAccess();
            StatusText.Text = message;
        }

        /// <summary>
        /// Sets the shared busy state. The loop disables every listed control, and the two lines
        /// after it add extra conditions, so they must follow the loop. Entering busy also drops
        /// any pending move and drag.
        /// </summary>
        private void Busy(bool value)
        {
            Dispatcher.VerifyAccess();
            _busy = value;
            _session.SetOrganizationBusy(value);
            if (value)
            {
                _placement = null;
                CancelDrag();
            }
            PreferencesButton.IsEnabled = !value && !_delivering;
            foreach (Control control in new Control[]
            {
                TemplateBox, SourceBox, ImportButton, RefreshButton, AcquireButton,
                DeleteButton, RetakeButton, ExportButton, NewButton, RecoverButton,
                ManageTemplatesButton
            })
            { control.IsEnabled = !value; }
            TemplateBox.IsEnabled = !value && _session.Images.Count == 0;
            RefreshButton.IsEnabled = !value && !_sources.Discovering;
            UpdateSourceState();
            UpdateOrganization();
        }

        /// <summary>
        /// Rebuilds the whole slot view from the session. It does nothing before a session exists
        /// or after close. Buttons are recreated on each call, so UpdatePreviewCard can find them
        /// only after a Render.
        /// </summary>
        private void Render()
        {
            Dispatcher.VerifyAccess();
            if (_session == null || _closed)
            {
                return;
            }
            ReconcilePreviews();
            PoolImage? selected = _selected == null ? null :
                _session.Images.FirstOrDefault(i => i.Id == _selected);
            // Not awaited. The wrapper catches errors, and the key check makes repeated calls
            // cheap.
            _ = SelectedEditedPreview(selected);
            SelectionText.Text = selected == null
                ? L.T("SelectEmpty")
                : L.F("PreviewInfo", selected.Slot + 1, selected.Metadata.Width,
                    selected.Metadata.Height, selected.Metadata.PixelFormat,
                    selected.Metadata.BitsPerPixel);
            TemplateBox.IsEnabled = !_busy && _session.Images.Count == 0;
            MouthCanvas.Children.Clear();
            SlotsPanel.Children.Clear();
            var template = _session.TemplateSnapshot;
            // NextSlot is zero-based, so it is shown plus one.
            CountText.Text = L.F("ImageCount", _session.Images.Count, _session.NextSlot + 1);
            // Occupied slots are listed in ascending order as two-digit one-based numbers. For
            // example, slots 0 and 2 give "01 → 03".
            DeliveryOrderText.Text = L.F("DeliveryOrder",
                string.Join(" → ", _session.Images.OrderBy(i => i.Slot)
                    .Select(i => (i.Slot + 1).ToString("00"))));
            // A fixed template places one button per slot at its canvas coordinates. Otherwise a
            // message appears: OldBatch when there is no template, FreeBatch for a free layout.
            if (template is { Free: false })
            {
                foreach (DentalSlot item in template.Slots)
                {
                    Button button = SlotButton(item.Order,
                        L.SlotLabel(template, item), string.Join(" · ", item.Teeth),
                        item.Width, item.Height);
                    Canvas.SetLeft(button, item.X); Canvas.SetTop(button, item.Y);
                    MouthCanvas.Children.Add(button);
                }
            }
            else
            {
                MouthCanvas.Children.Add(new TextBlock
                {
                    Text = template == null ? L.T("OldBatch") : L.T("FreeBatch"),
                    FontSize = 24, TextWrapping = TextWrapping.Wrap, Width = 800
                });
                Canvas.SetLeft(MouthCanvas.Children[0], 100);
                Canvas.SetTop(MouthCanvas.Children[0], 240);
            }
            // Overflow buttons run from the template's slot count up to the larger of NextSlot+1
            // and the highest occupied slot+1, or 1 when empty. With 4 template slots, NextSlot 5
            // and images up to slot 3, slots 4 and 5 appear as Extra 1 and Extra 2.
            int fixedCount = template?.Slots.Length ?? 0;
            int panelCount = Math.Max(_session.NextSlot + 1,
                _session.Images.Count == 0 ? 1 : _session.Images.Max(i => i.Slot) + 1);
            for (int slot = fixedCount; slot < panelCount; slot++)
            {
                SlotsPanel.Children.Add(SlotButton(slot,
                    template?.Free != false ? L.T("PositionPrefix") + (slot + 1) :
                        L.T("ExtraPrefix") + (slot - fixedCount + 1), "", 150, 105));
            }
            OverflowExpander.Visibility = panelCount > fixedCount
                ? Visibility.Visible : Visibility.Collapsed;
            OverflowExpander.Header = L.F("OverflowCount",
                Math.Max(0, _session.Images.Count(i => i.Slot >= fixedCount)));
            // A free batch has no fixed slots, so the overflow panel holds everything and is
            // always expanded.
            if (template?.Free == true)
            {
                OverflowExpander.IsExpanded = true;
            }
            FitText();
            UpdateSourceState();
            UpdateOrganization();
        }
    }
}
