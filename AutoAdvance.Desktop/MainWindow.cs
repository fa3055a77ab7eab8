/*
 * Builds the interactive slot buttons of the dental template and runs image intake: file import,
 * queued simulation sequences, TWAIN source discovery through a discovery worker, and the capture
 * loop. The loop either dequeues files from _sequence or runs a capture worker whose streamed JSON
 * events arrive in WorkerEvent. WorkerEvent records per-cycle counters (_workerCount,
 * _terminalEvents, _workerCompleted, _importFailed), and CaptureLoop resets them before each cycle
 * and checks them afterwards to accept or reject the cycle. _selected, _stop and _busy are shared
 * by the click handlers, so menu and delete actions act on whatever _selected holds when they run.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using Microsoft.Win32;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
    private Button SlotButton(int slot, string label, string teeth, double width, double height)
    {
        // item is null when nothing has been received for this slot yet, and the later code
        // branches on that.
        var item = _session.Images.FirstOrDefault(i => i.Slot == slot);
        var grid = new Grid();
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Slots are zero-based but shown one-based and padded to two digits, so slot 0 is labelled
        // "01".
        grid.Children.Add(new TextBlock { Text = $"{slot + 1:00} · {label}", TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = FontWeights.SemiBold });
        var preview = PreviewCardBody(item, slot);
        Grid.SetRow(preview, 1); grid.Children.Add(preview);
        var tooth = new TextBlock { Text = teeth, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("Muted") };
        Grid.SetRow(tooth, 2); grid.Children.Add(tooth);
        // Border precedence: the selected filled slot gets the accent first, then the session's
        // next slot, and every other slot gets the plain border.
        var button = new Button { Tag = slot, Content = grid, Width = width, Height = height, Margin = new(0), Padding = new(8), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, BorderThickness = new(2), BorderBrush = _selected == item?.Id && item != null ? Theme.Brush("Accent") : slot == _session.NextSlot ? Theme.Brush("Accent") : Theme.Brush("Border"), Background = Theme.Brush("Card"), Foreground = Theme.Brush("Text") };
        AutomationProperties.SetName(button, $"{L.F("SlotTip", slot + 1, label, teeth)} · {L.T(item == null ? "Empty" : "Received")}");
        WireOrganization(button, item, _session.OrganizationSlot(slot));
        if (item != null)
        {
            // Only filled slots get a context menu, because every entry acts on an existing image.
            var menu = new ContextMenu(); button.ContextMenu = menu;
            foreach (var pair in new[] { ("AdjustImage", new RoutedEventHandler(AdjustClick)), ("Delete", new RoutedEventHandler(DeleteClick)), ("Retake", new RoutedEventHandler(RetakeClick)) })
            {
                var menuItem = new MenuItem { Header = L.T(pair.Item1), Tag = pair.Item1 };
                // The shared handlers read _selected rather than the sender, so the clicked slot's
                // image is selected before the handler is called.
                menuItem.Click += (_, e) => { _selected = item.Id; pair.Item2(button, e); };
                menu.Items.Add(menuItem);
            }
            // Selection is also set when the menu opens. Without CanOrganize, only AdjustImage
            // stays enabled, and Delete and Retake are greyed out.
            menu.Opened += (_, _) => { _selected = item.Id; foreach (MenuItem menuItem in menu.Items) menuItem.IsEnabled = (string)menuItem.Tag == "AdjustImage" || CanOrganize; };
        }
        // In placement mode a click moves the pending placement into this slot's organization
        // position. Otherwise it selects a filled slot or, if organizing is allowed, targets an
        // empty slot and clears the selection. Any exception goes to the status line instead of
        // escaping the handler.
        button.Click += (_, _) => { if (_placement != null) { if (CanOrganize) Place(_placement, _session.OrganizationSlot(slot)); } else try { if (item != null) _selected = item.Id; else { if (!CanOrganize) return; _session.Target(slot); _selected = null; } Render(); } catch (Exception ex) { Status(L.Error(ex)); } };
        // Handled is set so the double-click goes no further once the preview opens. Double-clicks
        // are ignored during placement.
        button.MouseDoubleClick += (_, e) => { if (item != null && _placement == null) { _selected = item.Id; OpenPreview(); e.Handled = true; } };
        return button;
    }

    private void FitClick(object sender, RoutedEventArgs e) { MouthFit.Stretch = Stretch.Uniform; MouthFit.UpdateLayout(); }
    /// <summary>
    /// Keeps slot text readable at any zoom: factor is how much MouthFit scales the template
    /// canvas, and font sizes are divided by it. At factor 0.5 the header becomes max(14, 11/0.5) =
    /// 22 and the body 20; at factor 1 they stay at their 14 and 12 floors.
    /// </summary>
    private void FitText()
    {
        var factor = Math.Min(MouthFit.ActualWidth / DentalTemplate.CanvasWidth, MouthFit.ActualHeight / DentalTemplate.CanvasHeight);
        // Before layout the actual sizes are zero, which would make the division meaningless, so
        // nothing is resized until a positive scale exists.
        if (factor <= 0) return;
        foreach (var button in MouthCanvas.Children.OfType<Button>())
            if (button.Content is Grid grid)
                foreach (var text in grid.Children.OfType<TextBlock>())
                    text.FontSize = Math.Max(Grid.GetRow(text) == 0 ? 14 : 12, (Grid.GetRow(text) == 0 ? 11 : 10) / factor);
    }

    /// <summary>
    /// Metadata is read before the session stores the file, so a file Images.Inspect cannot read
    /// does not reach the session. The callback lets the session inspect further paths itself.
    /// </summary>
    private void AddImage(string path, string origin, string? eventId = null)
    {
        var (metadata, _) = Images.Inspect(path);
        // The capture preset and source are attached only to worker-delivered images, which are
        // the only ones that carry an eventId.
        var added = _session.AddFile(path, metadata, origin, eventId, p => Images.Inspect(p).Metadata,
            eventId is not null ? _capturePreset : null, eventId is not null ? _captureSource : null);
        _selected = added.Id;
        // Only the first 12 hex characters of the SHA-256 are logged.
        Log($"IMAGE_STORED seq={added.Sequence} slot={added.Slot + 1} size={added.Metadata.Width}x{added.Metadata.Height} bpp={added.Metadata.BitsPerPixel} sha256={added.Sha256[..12]}");
        Render();
    }

    private string[] PickFiles()
    {
        // Test hook: under _testing a preset file list replaces the dialog.
        if (_testing && _testImport != null) return _testImport;
        var dialog = new OpenFileDialog { Multiselect = true, Title = L.T("TestImages"), Filter = L.T("ImagesFilter") };
        // A cancelled dialog yields an empty array, so callers can treat cancel as "no files".
        return dialog.ShowDialog(this) == true ? dialog.FileNames : Array.Empty<string>();
    }

    private void ImportClick(object sender, RoutedEventArgs e)
    {
        // Each file is handled on its own. A rejected file logs only the exception type name,
        // shows a dialog, and the remaining files are still tried.
        foreach (var file in PickFiles())
            try { AddImage(file, "Import"); }
            catch (Exception ex) { Log("IMPORT_REJECTED code=" + ex.GetType().Name); UiDialog.Show(this, L.Error(ex), L.T("Import"), MessageBoxButton.OK); }
        // The completion message is shown even if some files were rejected.
        Status(L.T("ImportDone"));
    }

    private void LoadSequenceClick(object sender, RoutedEventArgs e)
    {
        // The queue is replaced only when files were actually picked, so cancelling keeps the
        // previous sequence.
        var files = PickFiles(); if (files.Length == 0) return;
        _sequence.Clear(); foreach (var file in files) _sequence.Enqueue(file);
        // Selecting the simulation entry goes through SourceChanged, which switches the source
        // state to simulation.
        SourceBox.SelectedItem = Simulation;
        Status(L.F("SequenceLoaded", _sequence.Count));
    }

    private void GenerateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Generated fixtures are acquisition material, not user exports: keep them in the active
            // workspace so a selected folder or safe export flow is never required for this rehearsal.
            var folder = TestImages.Generate(_testing ? Path.Combine(_session.Root, "synthetic-input")
                : Path.Combine(Paths.Workspace, "samples", "generated"));
            // Files are queued in path order, so the simulated capture order is repeatable.
            _sequence.Clear(); foreach (var file in Directory.GetFiles(folder).OrderBy(f => f)) _sequence.Enqueue(file);
            SourceBox.SelectedItem = Simulation;
            Status(L.F("SyntheticLoaded", _sequence.Count));
        }
        catch (Exception ex) { UiDialog.Show(this, L.Error(ex), "AutoAdvance", MessageBoxButton.OK); }
    }

    private async void RefreshClick(object sender, RoutedEventArgs e) => await DiscoverSources();

    private async Task DiscoverSources()
    {
        // Discovery is skipped while one is already running, during capture, or while
        // configuration is being edited.
        if (_closed || _sources.Discovering || _busy || ConfigEditing) return;
        SourceStatusText.Text = L.T("Searching");
        RefreshButton.IsEnabled = false;
        // The current selection object is kept so that, after the await, results are applied only
        // if it has not been replaced.
        var selection = _sources;
        var discovery = selection.Discover(_enumerateOverride ?? EnumerateSources);
        // Called after Discover starts, so the "searching" state is visible at once.
        UpdateSourceState();
        await discovery;
        if (_closed || !ReferenceEquals(selection, _sources)) return;   // a newer selection owns the UI now
        PopulateSources();
        UpdateSourceState();
        UpdateOrganization();
    }

    /// <summary>Ask the discovery worker for the sources its own data source offers. A failed
    /// run is reported as an error.</summary>
    private async Task<IReadOnlyList<TwainSource>> EnumerateSources()
    {
        // found and failed are filled by the event callback while the worker runs and read only
        // after it has finished.
        var found = new List<TwainSource>();
        var failed = false;
        var cfg = new BrokerSettings { WorkerArchitecture = _settings.WorkerArchitecture, Dsm = _settings.Dsm };
        // Each "source" event becomes a TwainSource tagged with the architecture and data source
        // manager used for this discovery. An "error" or "stderr" event marks the run as failed.
        var code = await _discoveryWorker.Run(cfg, true, null, "", evt =>
        {
            var type = evt.GetProperty("type").GetString() ?? "";
            if (type == "source")
                found.Add(new TwainSource(evt.GetProperty("data").GetProperty("name").GetString() ?? "", cfg.WorkerArchitecture, cfg.Dsm));
            else if (type is "error" or "stderr") failed = true;
        });
        // A non-zero exit or any failure event discards the whole list and throws, so partial
        // results are never returned as a success.
        if (code != 0 || failed) throw new IOException(L.T("DiscoveryFailed"));
        return found;
    }

    private void PopulateSources()
    {
        // The flag stops SourceChanged from treating these programmatic list changes as user
        // choices. finally clears it even if filling fails.
        _populating = true;
        try
        {
            SourceBox.Items.Clear();
            // Simulation always comes first, whatever discovery found.
            SourceBox.Items.Add(Simulation);
            foreach (var source in _sources.Available) SourceBox.Items.Add(source);
            var selected = _sources.Selected;
            if (selected is not null)
            {
                // A remembered source that discovery did not report is added back, so it stays
                // visible and selected.
                if (!SourceBox.Items.Contains(selected)) SourceBox.Items.Add(selected);
                SourceBox.SelectedItem = selected;
            }
            else SourceBox.SelectedItem = _sources.Simulation ? Simulation : null;
        }
        finally { _populating = false; }
    }

    private void SourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised while the list is being rebuilt, and any raised before the source
        // state exists.
        if (_populating || _sources == null) return;
        try
        {
            // If Choose throws, the list is rebuilt from _sources so the combo box shows the state
            // that was actually kept.
            if (SourceBox.SelectedItem is TwainSource source) _sources.Choose(source);
            else if (Equals(SourceBox.SelectedItem, Simulation)) _sources.Choose(null);
        }
        catch (Exception ex) { Status(L.Error(ex)); PopulateSources(); }
        UpdateSourceState();
    }

    private void UpdateSourceState()
    {
        if (_sources == null) return;
        // Priority order: searching, simulation, verified source, discovery failure, selected but
        // missing, nothing chosen.
        SourceStatusText.Text = _sources.Discovering
            ? L.T("SearchingShort")
            : _sources.Simulation ? L.T("SimulationSelected")
            : _sources.Verified
              ? L.F("SourceVerified", _sources.Selected!.Architecture, _sources.Selected.Dsm)
              : _sources.Error != null ? L.T("DiscoveryFailed") : _sources.Selected is not null ? L.T("SourceMissing") : L.T("ChooseSource");
        if (_session is not null) UpdateOrganization();

        // Readiness messages come from this screen: discovery and an unverified source take the
        // status line, which returns to Ready once the source becomes usable. While a capture runs
        // the status line belongs to the capture loop.
        var readiness = _sources.Discovering ? L.T("SearchingShort") : (!_sources.Simulation && !_sources.Verified) ? SourceStatusText.Text : null;
        // The status line is touched only when readiness changes, so repeated calls do not
        // overwrite newer messages.
        if (readiness == _lastReadiness) return;
        var previous = _lastReadiness;
        _lastReadiness = readiness;
        // During capture the new readiness is still remembered, but the status line is left alone.
        if (_busy) return;
        // Example: discovery sets "SearchingShort". When the chosen source then becomes usable,
        // readiness turns null, and Ready is restored only if the status line still shows that
        // message, alone or followed by " · ".
        if (readiness != null) Status(readiness);
        else if (previous != null && (StatusText.Text == previous || StatusText.Text.StartsWith(previous + " · ")))
            Status(L.T("Ready"));   // recover only our own readiness messages, never a capture's
    }

    private async void AcquireClick(object sender, RoutedEventArgs e) => await CaptureLoop();

    private async void AutoStopClick(object sender, RoutedEventArgs e)
    {
        var previous = _settings.StopWhenTemplateFull;
        // Changes are refused while organizing is not allowed or discovery runs, and the checkbox
        // is put back to the stored value.
        if (!CanOrganize || _sources.Discovering) { AutoStopBox.IsChecked = previous; return; }
        try
        {
            // The settings file is reloaded and only this one flag is changed before the atomic
            // write. Other values stored on disk are kept, and the written object is the one that
            // gets adopted.
            var adopted = BrokerSettings.Load(_settingsPath);
            adopted.StopWhenTemplateFull = AutoStopBox.IsChecked == true;
            CaptureSession.AtomicJson(_settingsPath, adopted);
            await AdoptSettings(adopted);
        }
        catch (Exception ex) { AutoStopBox.IsChecked = previous; Status(L.Error(ex)); }
    }

    private async Task CaptureLoop()
    {
        // _session is assumed non-null here. A frozen session or any running or editing state
        // blocks capture.
        if (_busy || _delivering || _session!.Frozen || Editing || ConfigEditing) return;
        if (!_sources.Simulation && !_sources.Verified)
        { Status(L.T("Unverified")); return; }

        // One lease serializes acquisition; a held lease is reported rather than queued.
        using var captureLease = new Mutex(false, "Local\\AutoAdvance.Capture.Broker.v1");
        bool leaseHeld;
        try { leaseHeld = captureLease.WaitOne(0); }
        catch (AbandonedMutexException) { leaseHeld = true; }
        if (!leaseHeld) { Status(L.T("OtherCapture")); return; }
        _session.BeginRecoveryOperation();
        _stop = false; Busy(true); Mutex? simulationLease = null;
        try
        {
        // source is either the simulation marker or the chosen TWAIN source name, and later
        // branches compare against the marker.
        var source = _sources.Simulation ? Simulation : _sources.Selected!.Name;
        _captureSource = _sources.Simulation ? null : _sources.Selected;
        _capturePreset = _captureSource is null ? null : _settings.PresetFor(_captureSource);
        // Only a deliberate TWAIN source updates the remembered capability set.
        if (!_sources.Simulation)
        {
            // The chosen source's architecture and data source manager are written into _settings,
            // which is then passed to the worker.
            _settings.WorkerArchitecture = _sources.Selected!.Architecture;
            _settings.Dsm = _sources.Selected!.Dsm;
        }
        if (source == Simulation)
        {
            // Simulation takes a second lease. If it is busy, the exception goes through the
            // catch, and finally releases the capture lease.
            simulationLease = new Mutex(false, "Local\\AutoAdvance.Capture.Worker.v1");
            bool simulationLeaseHeld;
            try { simulationLeaseHeld = simulationLease.WaitOne(0); }
            catch (AbandonedMutexException) { simulationLeaseHeld = true; }
            if (!simulationLeaseHeld)
            { simulationLease.Dispose(); simulationLease = null; throw new IOException(L.T("AlreadyCapture")); }
        }
        do
        {
            // These counters are filled by WorkerEvent during the run below and must start clean
            // every cycle.
            var before = _session.Images.Count; var ok = false; _importFailed = _workerCompleted = false; (_workerCount, _terminalEvents) = (0, 0);
            if (source == Simulation)
            {
                if (_sequence.Count == 0) { Status(L.T("SequenceEnd")); break; }
                // The stop check after the pause keeps a queued file from being consumed once stop
                // was pressed.
                Status(L.T("Simulating")); await Task.Delay(250);
                if (_stop) break;   // checked before dequeue: a stop pressed mid-pause must not drop a film
                AddImage(_sequence.Dequeue(), "Simulation"); ok = true;
            }
            else
            {
                // One cycle directory per acquisition, never reused: the worker's
                // output is announced by absolute path and bounded against this exact directory, so
                // two captures can neither collide on file names nor accept each other's production.
                _cycle = Path.Combine(_session.Root, "cycles", Guid.NewGuid().ToString("N"));
                // The acquisition override replaces the worker process in tests, with events still
                // routed through WorkerEvent.
                Status(L.T("Capturing"));
                var code = _acquireOverride is null
                    ? await _worker.Run(_settings, false, source, _cycle, evt => WorkerEvent(evt))
                    : await _acquireOverride(evt => WorkerEvent(evt));
                // A cycle is accepted only with exit code 0, exactly one "complete" event with
                // outcome success, a reported count above zero that matches the images actually
                // added, and no failure flag. For example, a worker reporting 3 images when 2 were
                // stored is rejected.
                ok = code == 0 && _terminalEvents == 1 && _workerCompleted && _workerCount == _session.Images.Count - before && _workerCount > 0 && !_importFailed;
                // Exit code 2 is reported as a cancellation; any other rejection is a capture
                // error.
                if (!ok) Status(code == 2 ? L.T("Cancelled") : L.T("CaptureError"));
            }
            // Nothing new arrived, so there is nothing to render and no reason to relaunch.
            if (!ok || _session.Images.Count == before) break;
            // Render an edited preview only for new images whose history is not neutral.
            foreach (var capture in _session.Images.OrderBy(i => i.Sequence).Skip(before))
                if (!_session.History(capture.Id).Neutral)
                    await EditedImages.RenderAsync(_session.Root, capture, _session.History(capture.Id));
            await RefreshEditedThumbnails();
            // A preview that failed to render stops the loop.
            if (_session.Images.OrderBy(i => i.Sequence).Skip(before).Any(i => { _thumbnailWork.TryGetValue(i.Id, out var work); return work?.Failed == true; }))
            { _stop = true; break; }
            if (_stop) break;
            // When so configured, a full template ends the loop.
            if (_settings.StopWhenTemplateFull && _session.IsTemplateFull)
            { Status(L.T("TemplateFullStopped")); Log("AUTO_STOP template_full=true cycle_drained=true copies_retained=true"); break; }
            // Without automatic mode, each press of acquire runs a single cycle.
            if (AutoBox.IsChecked != true) break;
            if (source == Simulation && _sequence.Count == 0) { Status(L.T("SequenceComplete")); break; }
            // Each second is split into ten 100 ms waits so a stop is noticed quickly. With
            // RelaunchSeconds 3, the status shows 3, 2, 1.
            for (var seconds = _settings.RelaunchSeconds; seconds > 0 && !_stop; seconds--)
            { Status(L.F("Countdown", seconds)); for (var tick = 0; tick < 10 && !_stop; tick++) await Task.Delay(100); }
        } while (!_stop);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. The localized message goes to the status
            // line.
            Log("CAPTURE_STOPPED code=" + ex.GetType().Name);
            Status(L.Error(ex));
        }
        finally
        {
            // simulationLease is non-null only when it was acquired, so it is released only in
            // that case. The capture lease is always held by this point.
            if (simulationLease != null) { simulationLease.ReleaseMutex(); simulationLease.Dispose(); }
            captureLease.ReleaseMutex();
            // Capture source and preset are cleared so later imports carry no capture attributes.
            _captureSource = null; _capturePreset = null; Busy(false);
            await RefreshEditedThumbnails();
            if (_stop) Status(L.T("Stopped"));
            Render();
        }
    }

    /// <summary>Handles one event from the capture worker on the UI thread.</summary>
    private void WorkerEvent(JsonElement evt)
    {
        // Marshal to the UI thread from whatever thread the worker's event arrived on.
        if (!Dispatcher.CheckAccess()) { var copy = evt.Clone(); Dispatcher.Invoke(() => WorkerEvent(copy)); return; }
        // Events arriving after the window closed are dropped.
        if (_closed) return;
        Dispatcher.VerifyAccess();   // WPF attribution: every UI mutation below runs on the UI context
        switch (evt.GetProperty("type").GetString())
        {
            case "image":
                try
                {
                    // The announced path is made absolute, then resolved relative to the current
                    // cycle directory through CaptureSession.SafeFile.
                    var fullPath = Path.GetFullPath(evt.GetProperty("data").GetProperty("path").GetString() ?? "");
                    fullPath = CaptureSession.SafeFile(_cycle, Path.GetRelativePath(_cycle, fullPath));
                    // The same original may be announced more than once.
                    if (_receivedPaths.Contains(fullPath)) break;
                    // An image that arrives after the terminal event still imports, but the cycle
                    // will be rejected.
                    if (_terminalEvents != 0) _importFailed = true;
                    var metadata = Images.Inspect(fullPath).Metadata;
                    // A bit depth that the source announced and that differs from the file's is an
                    // import failure.
                    if (evt.GetProperty("data").TryGetProperty("bitsPerPixel", out var reportedBits) && reportedBits.ValueKind == JsonValueKind.Number && reportedBits.GetInt32() != metadata.BitsPerPixel)
                        throw new IOException("Profondeur du fichier différente de celle annoncée par la source; original conservé pour analyse.");
                    // The event id is the path relative to the session root. The path is recorded
                    // as received only after AddImage succeeds, so a failed import is not treated
                    // as a duplicate later.
                    AddImage(fullPath, "TWAIN / sortie fabricant", Path.GetRelativePath(_session.Root, fullPath)); _receivedPaths.Add(fullPath);
                }
                catch (Exception ex)
                {
                    // Any import failure rejects the cycle and ends the loop after this worker
                    // run.
                    _importFailed = true; _stop = true;
                    Log("IMAGE_IMPORT_FAILED recovery=cycles code=" + ex.GetType().Name);
                }
                break;
            // Every terminal event is counted. A second one makes the cycle fail the check of
            // exactly one.
            case "complete": _terminalEvents++;
                _workerCompleted = evt.GetProperty("data").GetProperty("outcome").GetString() == "success";
                _workerCount = evt.GetProperty("data").GetProperty("count").GetInt32();
                Log($"WORKER_TERMINAL count={_workerCount} success={_workerCompleted} awaiting_exit=true"); break;
            case "error":
                _importFailed = true;
                Log("WORKER_ERROR copies_retained=true stage=" + evt.GetProperty("data").GetProperty("stage").GetString()); break;
            case "stderr":
                _importFailed = true;
                Log("WORKER_STDERR loop_stopped=true copies_retained=true"); break;
            // TWAIN state changes are only logged and do not affect acceptance.
            case "state":
                Log("TWAIN_STATE value=" + evt.GetProperty("data").GetProperty("state").GetInt32()); break;
        }
    }

    // Controlled custody recovery only.
    private void StopClick(object sender, RoutedEventArgs e) { _stop = true; _worker.RequestStop(); Status(L.T("StopRequested")); }
    private void KillClick(object sender, RoutedEventArgs e)
    {
        // Only a running worker can be killed, and only after the user confirms. _stop keeps the
        // loop from relaunching.
        if (_worker.Active == null) return;
        if (UiDialog.Show(this, L.T("KillPrompt"), L.T("Recovery"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) { _stop = true; _worker.KillOwnWorker(); }
    }
    private void DeleteClick(object sender, RoutedEventArgs e) => Delete(false);

    private void Delete(bool retake)
    {
        // Acts on _selected, which the context menu sets before calling. Nothing happens without
        // organizing rights or a selection.
        if (!CanOrganize || _selected is not { } id) return;
        if (UiDialog.Show(this, retake ? L.T("RetakePrompt") : L.T("DeletePrompt"),
            L.T("Confirm"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The retake flag is passed to the session and chooses which log entry is written. The
        // selection is cleared because the image is gone from view.
        try { _session.Delete(id, retake); _selected = null; Log(retake ? "RETAKE_REQUESTED stable_slot_retained=true" : "POOL_COPY_REMOVED original_retained=true"); Render(); }
        catch (Exception ex) { Status(L.Error(ex)); }
    }

    private async void RetakeClick(object sender, RoutedEventArgs e)
    {
        // RetakeClick only proceeds when something is selected.
        if (_selected is null) return;
        var before = _session.Images.Count;
        Delete(true);
        // A new capture starts only if the delete actually removed an image. A declined or failed
        // confirmation leaves the count unchanged.
        if (_session.Images.Count < before) await CaptureLoop();
    }
}
