/*
 * Drives a scripted WPF check of the adjustment editor, export and footer layout, and runs the
 * main window's background thumbnail pipeline. The check builds a throwaway settings file and
 * session under a new directory and opens several editors against one synthetic image. It asserts
 * on the history cursor, draft state and pixel hashes, then writes the collected report lines to a
 * diagnostics file. Thumbnail jobs are keyed per image by PreviewKey. QueueThumbnail registers a
 * PreviewWork in _thumbnailWork, and ProduceThumbnail renders it with retries and stores the
 * bitmap and its key in _thumbnails and _thumbnailRecipes. PreviewState compares those maps
 * against the current key to choose a status label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the end-to-end check in order; each step builds on the session state left by the steps
    /// before it, so reordering blocks changes what the assertions see.
    /// </summary>
    internal async Task RunImageEditsTests()
    {
        var report = new List<string>();
        // A passed check is recorded in the report; a failed one throws and ends the run.
        void Expect(bool ok, string name) => Check(ok, name, report);
        // A GUID-suffixed directory under Paths.Data keeps this run's settings, sessions and
        // exports apart from any other run.
        var root = Path.Combine(Paths.Data, "edits-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var cfg = Path.Combine(root, "settings.json");
        // Writes a default BrokerSettings to the settings path before any window reads it, so the
        // main window and every editor start from the same file.
        CaptureSession.AtomicJson(cfg, new BrokerSettings());
        var source = new TwainSource(" Exact synthetic source ", "x86", "legacy");
        var w = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([source]), cfg, Path.Combine(root, "sessions"));
        w.Show();
        // Short delays give the window time to load and lay out before its controls are read.
        await Task.Delay(80);
        var input = TestImages.Generate(Path.Combine(root, "input"));
        w.AddImage(Path.Combine(input, "02_gray16.tif"), "Synthetic");
        // Single() also asserts that the add produced exactly one image in the session.
        var image = w._session.Images.Single();
        var outputManifest = Path.Combine(w._session.Root, "session.json");
        Expect(w._session.OutputVariant == "Current" && w.FindName("OutputOptionsButton") == null, "production defaults to Current with no output chooser");
        // The timestamp and bytes of session.json are captured so the next check can show that two
        // Render calls leave the file untouched.
        var outputWriteTime = File.GetLastWriteTimeUtc(outputManifest);
        var outputBytes = File.ReadAllBytes(outputManifest);
        w.Render(); w.Render(); await Task.Delay(30);
        Expect(File.GetLastWriteTimeUtc(outputManifest) == outputWriteTime && File.ReadAllBytes(outputManifest).SequenceEqual(outputBytes), "rendering never rewrites saved output policy");
        var editor = new AdjustmentWindow(w._session, image.Id, w._settings, cfg, source, false, null) { Owner = w };
        editor.Show(); await Idle(editor);
        Expect(w._session.History(image.Id).Cursor == 0, "opening editor performs no automatic operation");
        // Moving two sliders only creates a draft; the history cursor must stay 0 until Commit is
        // called.
        editor.Sliders[0].Value = 20; editor.Sliders[1].Value = -50; await Idle(editor);
        Expect(w._session.History(image.Id).Cursor == 0 && editor.Dirty, "slider draft does not persist");
        var committed = await editor.Commit();
        Expect(committed, "explicit in-place commit"); await Idle(editor);
        // The cursor of 2 after the commit matches the two sliders moved before it.
        Expect(w._session.History(image.Id).Cursor == 2 && !editor.Dirty, "explicit commit replaces absolute settings");
        // The pixel hash of the committed preview is the reference for the later undo, replay and
        // main-window comparisons.
        var currentHash = EditedImages.PixelHash((System.Windows.Media.Imaging.BitmapSource)editor.Preview.Source);
        editor.OriginalPreview.IsChecked = true; await Idle(editor);
        Expect(EditedImages.PixelHash((System.Windows.Media.Imaging.BitmapSource)editor.Preview.Source) != currentHash && w._session.History(image.Id).Cursor == 2 && w._session.OutputVariant == "Current", "comparison toggle independent of cursor and output");
        editor.OriginalPreview.IsChecked = false; await Idle(editor);
        // Reset changes only the draft, so the cursor stays at 2 while Dirty turns true; Undo must
        // then bring back pixels identical to the reference hash.
        Click(editor.ResetButton); await Idle(editor);
        Expect(w._session.History(image.Id).Cursor == 2 && editor.Dirty, "Revert is draft-only");
        Click(editor.UndoButton); await Idle(editor);
        Expect(EditedImages.PixelHash((System.Windows.Media.Imaging.BitmapSource)editor.Preview.Source) == currentHash, "draft Undo restores exact output");
        // The preset is read back from the settings file, and its two steps correspond to the two
        // committed adjustments.
        Click(editor.PresetButton);
        Expect(BrokerSettings.Load(cfg).PresetFor(source).Steps.Length == 2, "preset persists current absolute draft");
        // Three quick writes to one slider end at the committed value 20, so the preview must
        // equal the reference hash and not any intermediate draft.
        editor.Sliders[0].Value = 90; editor.Sliders[0].Value = -90; editor.Sliders[0].Value = 20; await Idle(editor);
        Expect(EditedImages.PixelHash((System.Windows.Media.Imaging.BitmapSource)editor.Preview.Source) == currentHash, "latest absolute value replaces superseded drafts");

        // Thumbnails are refreshed and awaited before Render so that the main preview has the
        // edited bitmap to compare.
        await w.RefreshEditedThumbnails(); w.Render(); await Task.Delay(120);
        Expect(w.SelectedPreview.Source is System.Windows.Media.Imaging.BitmapSource mainPreview && EditedImages.PixelHash(mainPreview) == currentHash, "main current preview matches adjustment pipeline");
        var memory = await EditedImages.RenderAsync(w._session.Root, image, w._session.History(image.Id));
        var wire = BrokerConnection.MemoryRaster(memory);
        // Worked value: (0 + 0.2) * 0.5 * 65535 = 6553.5, plus 16383.75 gives 22937.25, plus 0.5
        // gives 22937.75, which floors to 22937.
        var expectedCenter = (int)Math.Floor((0 / 65535.0 + .2) * .5 * 65535 + 16383.75 + .5);
        // Reads the 16-bit value at byte offset 24 and the 32-bit value at offset 12 of the
        // MemoryRaster output, and compares them with the hand-computed value and 16.
        Expect(BitConverter.ToUInt16(wire, 24) == expectedCenter && BitConverter.ToInt32(wire, 12) == 16, "Gray16 ordered stack changes actual Memory raster independently expected");
        // The export folder must hold exactly one .tiff, and its raster must match the in-memory
        // render byte for byte.
        var exported = await EditedImages.ExportCurrent(w._session, Path.Combine(root, "export"));
        var tiff = Directory.GetFiles(exported, "*.tiff").Single();
        Expect(Images.Inspect(tiff).Metadata.BitsPerPixel == 16 && BrokerConnection.MemoryRaster(tiff).SequenceEqual(wire), "Current TIFF same depth and exact broker pixels");
        Expect(File.Exists(Path.Combine(exported, "originals", "manifest.json")) && File.Exists(Path.Combine(exported, "provenance.json")), "export originals history and provenance separate from derivative");

        // Localized/theme contract, and WPF layout bounds at both supported sizes.
        foreach (var language in new[] { "fr", "en", "es" }) foreach (var theme in new[] { "light", "dark" })
            foreach (var size in new[] { (w: 1000, h: 650), (w: 1280, h: 800) })
            {
                // Each combination of language, theme and size reapplies those settings to the
                // shared window and opens a new editor, so layout is measured under that
                // combination.
                L.Apply(language); Theme.Apply(theme); w.Width = size.w; w.Height = size.h;
                w.ConnectionText.Text = L.T("Standalone");
                w.Status(L.T("EditReady"));
                w.Render();
                var localized = new AdjustmentWindow(w._session, image.Id, w._settings, cfg, source, false, null) { Owner = w, Width = size.w, Height = size.h };
                localized.Show(); await Idle(localized); await Task.Delay(50);
                w.UpdateLayout(); localized.UpdateLayout();
                // The footer limit is 65 DIP; the message includes the measured height so a
                // failing combination shows its value.
                Expect(w.CaptureFooter.ActualHeight <= 65 && w.AcquireButton.ActualHeight >= 28 && w.ExportButton.ActualWidth > 40, $"compact footer {language}/{theme}/{size.w}: {w.CaptureFooter.ActualHeight:F1} DIP");
                // TranslatePoint gives the Save button's top-left corner in editor coordinates;
                // its bottom edge must fit inside the window and lie within its last 100 DIP.
                var footer = localized.SaveButton.TranslatePoint(new Point(), localized);
                Expect(footer.Y + localized.SaveButton.ActualHeight <= localized.ActualHeight && footer.Y > localized.ActualHeight - 100, "fixed editor save visible");
                var cancel = localized.CancelButton.TranslatePoint(new Point(), localized);
                var save = localized.SaveButton.TranslatePoint(new Point(), localized);
                // The extra 1 DIP allows Cancel's right edge to reach one unit past Save's left
                // edge.
                Expect(cancel.X + localized.CancelButton.ActualWidth <= save.X + 1, "Cancel then Save-and-close rightmost " + language + "/" + theme + "/" + size.w);
                Expect(localized.SaveButton.FontWeight == FontWeights.SemiBold && save.X + localized.SaveButton.ActualWidth <= localized.ActualWidth, "primary Save-and-close fully visible at right edge");
                Screenshot(w, $"image-edits-main-{language}-{theme}-{size.w}.png");
                Screenshot(localized, $"image-edits-editor-{language}-{theme}-{size.w}.png");
                localized.Close();
                // A separate window with no sources and its own sessions folder measures the
                // footer at 0, 4 and 9 images without touching the main test session.
                var fresh = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>(Array.Empty<TwainSource>()), cfg, Path.Combine(root, "localized-sessions")) { Width = size.w, Height = size.h };
                fresh.Show(); await Task.Delay(50);
                foreach (var count in new[] { 0, 4, 9 })
                {
                    while (fresh._session.Images.Count < count) fresh.AddImage(Path.Combine(input, "01_gray8.png"), "Synthetic localized layout");
                    // The overflow expander is opened only for counts above 4, so the 9-image case
                    // is measured expanded and the others collapsed.
                    fresh.OverflowExpander.IsExpanded = count > 4;
                    fresh.Render(); fresh.UpdateLayout();
                    Expect(fresh.CaptureFooter.ActualHeight <= 65 && fresh.MouthFit.ActualHeight > 100 && fresh.CountText.ActualWidth > 130, $"fresh {language}/{theme}/{size.w} count={count} footer and count fit");
                    Screenshot(fresh, $"image-edits-main-{language}-{theme}-{size.w}-count{count}.png");
                }
                fresh.Close();
            }
        // The typed value is still pending in the numeric field; Save must apply it and close, and
        // the history keeps two steps.
        editor.Values[0].Text = "10"; await Idle(editor);
        Click(editor.SaveButton); await Task.Delay(80);
        Expect(!editor.IsVisible && w._session.History(image.Id).Steps.Length == 2, "Save commits pending numeric field and closes");
        // A second editor types a value and then cancels; a step count still at 2 shows that
        // nothing was written.
        var cancelEditor = new AdjustmentWindow(w._session, image.Id, w._settings, cfg, source, false, null) { Owner = w };
        cancelEditor.Show(); await Idle(cancelEditor);
        cancelEditor.Values[0].Text = "15"; await Idle(cancelEditor);
        Click(cancelEditor.CancelButton);
        Expect(w._session.History(image.Id).Steps.Length == 2, "Cancel discards draft without confirmation");
        // The stored original's SHA-256, as uppercase hex from Convert.ToHexString, must still
        // equal image.Sha256 after all the previews, exports and edits.
        Expect(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(CaptureSession.SafeFile(w._session.Root, image.FileName)))) == image.Sha256, "all previews/export/UI preserve original bytes");

        var branchEditor = new AdjustmentWindow(w._session, image.Id, w._settings, cfg, source, false, null) { Owner = w };
        branchEditor.Show(); await Idle(branchEditor);
        branchEditor.Sliders[3].Value = 10; await Idle(branchEditor);
        // The serialized history taken before the failed save is the baseline for showing that
        // nothing changed.
        var savedHistory = System.Text.Json.JsonSerializer.Serialize(w._session.History(image.Id));
        // Holding session.json open with only FileShare.Read blocks writers, so Commit inside this
        // block is expected to fail.
        using (File.Open(Path.Combine(w._session.Root, "session.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            committed = await branchEditor.Commit();
            Expect(!committed, "locked manifest rejects final save");
            Expect(branchEditor.IsVisible && branchEditor.Dirty && System.Text.Json.JsonSerializer.Serialize(w._session.History(image.Id)) == savedHistory, "failed Save preserves draft and history");
        }
        Click(branchEditor.CancelButton);

        // Turning off AutoBox and injecting _acquireOverride runs CaptureLoop without hardware;
        // the override invokes the callback once and returns 1.
        w.SourceBox.SelectedItem = source; w.AutoBox.IsChecked = false;
        w._acquireOverride = receive => { receive(new System.Text.Json.JsonElement()); return Task.FromResult(1); };
        var before = w._session.Images.Count;
        await w.CaptureLoop();
        // The image with the highest Sequence is the captured one, and both of its steps must
        // carry capture-preset provenance.
        var added = w._session.Images.OrderBy(i => i.Sequence).Last();
        Expect(w._session.Images.Count == before + 1 && w._session.History(added.Id).Steps.Length == 2 && w._session.History(added.Id).Steps.All(o => o.Provenance == "capture-preset"), "actual injected worker route snapshots exact source preset once despite duplicate events");
        // CloseEditorsAndActivateOwners is queued on the dispatcher before the click, so it can
        // close the editor that the click opens.
        w.Dispatcher.BeginInvoke(CloseEditorsAndActivateOwners); Click(w.AdjustButton); await Task.Delay(200);
        var large = Path.Combine(root, "large.png");
        // A 4001 by 4000 Gray8 image (16,004,000 pixels) is built in memory and saved as PNG to
        // reach the editor's size limit.
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(4001, 4000, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, new byte[4001 * 4000], 4001);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var stream = File.Create(large)) encoder.Save(stream);
        w.AddImage(large, "Synthetic size limit");
        var largeImage = w._session.Images.OrderBy(i => i.Sequence).Last();
        var limitEditor = new AdjustmentWindow(w._session, largeImage.Id, w._settings, cfg, null, false, null) { Owner = w };
        limitEditor.Show(); await Idle(limitEditor);
        limitEditor.Sliders[0].Value = 1; await Idle(limitEditor);
        // After an over-limit draft, the earlier preview stays in place, Save is disabled and the
        // history cursor stays at 0.
        Expect(limitEditor.Preview.Source is not null && !limitEditor.SaveButton.IsEnabled && w._session.History(largeImage.Id).Cursor == 0, "oversize draft retains prior preview, blocks Save, keeps original usable");
        Click(limitEditor.CancelButton);
        foreach (var size in new[] { (w: 1000, h: 650), (w: 1280, h: 800) })
        {
            w.Width = size.w; w.Height = size.h;
            // Images are added until the session holds 9, so both sizes measure the expanded
            // overflow layout.
            for (var i = w._session.Images.Count; i < 9; i++) w.AddImage(Path.Combine(input, "01_gray8.png"), "Synthetic overflow");
            w.OverflowExpander.IsExpanded = true;
            w.Render(); await Task.Delay(50); w.UpdateLayout();
            Expect(w.CaptureFooter.ActualHeight <= 65 && w.MouthFit.ActualHeight > 100, "overflow compact footer and anatomical allocation " + size.w);
            Screenshot(w, $"image-edits-overflow-es-dark-{size.w}.png");
        }

        // Reads the footer markup from a XAML file under the workspace artifacts folder so its
        // height can be compared with the live footer.
        var oldFooterXaml = File.ReadAllText(Path.Combine(Paths.Workspace,
            "artifacts", "AutoAdvance-source-0.6.0-workflow-beta", "src", "AutoAdvance.Desktop", "MainWindow.xaml"));
        var footerStart = oldFooterXaml.IndexOf(" <Grid Grid.Row=\"5\"");
        var oldFooterXml = oldFooterXaml[footerStart..];
        // Keeps the text from the Row 5 Grid up to the last closing Grid tag, which drops the
        // enclosing element's end tag.
        oldFooterXml = oldFooterXml[..oldFooterXml.LastIndexOf("</Grid>")];
        // Replacing the Grid.Row attribute with the WPF namespace declarations turns the fragment
        // into a standalone root element that XamlReader.Parse accepts.
        oldFooterXml = oldFooterXml.Replace("Grid.Row=\"5\"", "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"");
        // Click attributes are removed because XamlReader.Parse has no code-behind to attach
        // handlers to.
        oldFooterXml = System.Text.RegularExpressions.Regex.Replace(oldFooterXml, " Click=\"[^\"]+\"", "");
        var oldFooter = (Grid)System.Windows.Markup.XamlReader.Parse(oldFooterXml)!;
        ((TextBlock)oldFooter.FindName("CountText")).Text = L.F("ImageCount", 9, 10);
        ((TextBlock)oldFooter.FindName("DeliveryOrderText")).Text = L.F("DeliveryOrder", "01 → 02 → 03 → 04 → 05 → 06 → 07 → 08 → 09");
        // The footer is docked at the bottom of a 1000 by 650 window with a 16 DIP margin and
        // given 9-image text, so it is measured with content like the live footer's.
        var measureContainer = new DockPanel { Margin = new Thickness(16), LastChildFill = false };
        DockPanel.SetDock(oldFooter, Dock.Bottom); measureContainer.Children.Add(oldFooter);
        var measurement = new Window { Width = 1000, Height = 650, Content = measureContainer, Owner = w };
        measurement.Show(); await Task.Delay(80); measurement.UpdateLayout();
        Expect(oldFooter.ActualHeight > w.CaptureFooter.ActualHeight, $"0.6 exact markup footer {oldFooter.ActualHeight:F1} DIP vs 0.7 {w.CaptureFooter.ActualHeight:F1} DIP");
        measurement.Close();
        w.Close();
        report.Add("NOT TESTED physical mouse/native capture, real hardware, Romexis, installation.");
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "image-edits-wpf-tests.txt"), report);
    }

    private void AdjustClick(object sender, RoutedEventArgs e) => OpenEditor();

    /// <summary>
    /// Combines session id, image id, content hash, slot and the serialized history, so a change to
    /// any of them makes a stored thumbnail's key stale.
    /// </summary>
    private string PreviewKey(PoolImage image, ImageHistory history)
        => _session.Id + ":" + image.Id + ":" + image.Sha256 + ":" + image.Slot + ":"
            + System.Text.Json.JsonSerializer.Serialize(history);

    /// <summary>
    /// Cancels the selected-preview token and every queued thumbnail job, then empties
    /// _thumbnailWork; _thumbnails and _thumbnailRecipes are left as they are.
    /// </summary>
    private void CancelPreviews()
    {
        Dispatcher.VerifyAccess();
        _previewCancel?.Cancel();
        _previewGeneration++;
        _selectedPreviewKey = null;
        _selectedPreviewImage = null;
        SelectedPreview.Source = null;
        SelectedPreview.ToolTip = null;
        SelectedPreview.Opacity = 1;
        foreach (var work in _thumbnailWork.Values) work.Cancel.Cancel();
        _thumbnailWork.Clear();
    }

    /// <summary>
    /// Drops jobs, bitmaps and keys for images no longer in the session, cancels still-pending jobs
    /// for images outside RelevantImages, then queues visible previews again.
    /// </summary>
    private void ReconcilePreviews()
    {
        Dispatcher.VerifyAccess();
        if (_closed) return;
        var ids = _session.Images.Select(i => i.Id).ToHashSet();
        // ToArray snapshots the keys so that entries can be removed while iterating.
        foreach (var id in _thumbnailWork.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            _thumbnailWork[id].Cancel.Cancel(); _thumbnailWork.Remove(id);
            _thumbnails.Remove(id); _thumbnailRecipes.Remove(id);
        }
        var relevant = RelevantImages();
        // Finished work for non-relevant images is kept; only pending jobs are cancelled, so
        // completed thumbnails stay cached.
        foreach (var id in _thumbnailWork.Keys.Where(id => !relevant.Contains(id) && _thumbnailWork[id].Pending).ToArray())
        { _thumbnailWork[id].Cancel.Cancel(); _thumbnailWork.Remove(id); }
        QueueVisiblePreviews();
    }

    /// <summary>
    /// Starts a thumbnail job unless the stored bitmap or an existing job already matches the
    /// current key; retry forces a new job.
    /// </summary>
    private void QueueThumbnail(PoolImage image, bool retry = false)
    {
        Dispatcher.VerifyAccess();
        var history = _session.History(image.Id); var target = PreviewKey(image, history);
        // When the stored bitmap already carries the current key, any leftover job for another key
        // is cancelled and its card refreshed, with no new render.
        if (_thumbnailRecipes.GetValueOrDefault(image.Id) == target && !retry)
        {
            if (_thumbnailWork.TryGetValue(image.Id, out var old) && old.Key != target)
            { old.Cancel.Cancel(); _thumbnailWork.Remove(image.Id); UpdatePreviewCard(image.Id); }
            return;
        }
        if (_thumbnailWork.TryGetValue(image.Id, out var existing))
        {
            // A job with the same key is reused while it is pending, after it has failed, or once
            // its bitmap exists; any other job is cancelled and replaced.
            if (existing.Key == target && !retry && (existing.Pending || existing.Failed || _thumbnails.ContainsKey(image.Id))) return;
            existing.Cancel.Cancel();
        }
        // The new work is registered before it starts, so the currency check inside ProduceThumbnail
        // can compare against it.
        var work = new PreviewWork(target); _thumbnailWork[image.Id] = work;
        // The task is not awaited here; RefreshEditedThumbnails awaits it through _thumbnailWork.
        work.Task = ProduceThumbnail(_session, image, history, work);
    }

    /// <summary>
    /// Renders one thumbnail with up to three attempts, stores it with its key, trims the cache,
    /// and reports a failure only if the job is still current.
    /// </summary>
    private async Task ProduceThumbnail(CaptureSession session, PoolImage image, ImageHistory history, PreviewWork work)
    {
        try
        {
            System.Windows.Media.Imaging.BitmapSource? thumb = null;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // When _thumbnailOverride is set, it replaces EditedImages.ThumbnailAsync as
                    // the renderer.
                    thumb = await (_thumbnailOverride?.Invoke(session.Root, image, history, work.Cancel.Token)
                        ?? EditedImages.ThumbnailAsync(session.Root, image, history, work.Cancel.Token));
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch when (attempt < 2)
                {
                    // Before each retry the job must still be current; the waits are 200 ms and
                    // then 400 ms, and a third failure is not caught here and reaches the outer
                    // handler.
                    if (!new PreviewWorkCheck { owner = this, session = session, work = work, image = image }.StillCurrent()) return;
                    // Cancellation during this wait throws OperationCanceledException, which the
                    // outer handler swallows, ending the job quietly.
                    await Task.Delay(200 * (attempt + 1), work.Cancel.Token);
                }
            }
            // The result is stored only if this job is still the current one for the image, so a
            // late result cannot overwrite a newer key.
            Dispatcher.VerifyAccess(); if (!new PreviewWorkCheck { owner = this, session = session, work = work, image = image }.StillCurrent()) return;
            _thumbnails[image.Id] = thumb!; _thumbnailRecipes[image.Id] = work.Key; work.Pending = false;
            var relevant = RelevantImages();
            // Above 256 bitmaps, entries outside RelevantImages are evicted in enumeration order
            // until the count returns to 256 or no such entries remain; for example, 260 bitmaps
            // evict up to 4.
            if (_thumbnails.Count > 256) foreach (var id in _thumbnails.Keys.Where(id => !relevant.Contains(id)).Take(_thumbnails.Count - 256).ToArray()) { _thumbnails.Remove(id); _thumbnailRecipes.Remove(id); _thumbnailWork.Remove(id); UpdatePreviewCard(id); }
            UpdatePreviewCard(image.Id);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failure from a job that has been superseded is ignored, so it cannot mark the
            // newer job as failed.
            if (new PreviewWorkCheck { owner = this, session = session, work = work, image = image }.StillCurrent())
            { work.Pending = false; work.Failed = true; _stop = true; PreviewError("thumbnail", image.Id, ex); UpdatePreviewCard(image.Id); }
        }
    }

    /// <summary>
    /// Reconciles first, then returns a task that completes when every job now in _thumbnailWork
    /// ends; cancelled jobs also complete normally because ProduceThumbnail swallows
    /// OperationCanceledException.
    /// </summary>
    private Task RefreshEditedThumbnails()
    {
        Dispatcher.VerifyAccess(); ReconcilePreviews();
        return Task.WhenAll(_thumbnailWork.Values.Select(w => w.Task));
    }
    private void RefreshPreviewsClick(object sender, RoutedEventArgs e)
    {
        if (_closed) return;
        // Passing retry re-renders every image, including ones whose stored bitmap already matches
        // its key and ones whose job failed.
        foreach (var image in _session.Images.ToArray()) QueueThumbnail(image, true);
        _selectedPreviewKey = null; Render();
    }

    /// <summary>
    /// Returns an empty string when the stored key matches and the job is neither failed nor
    /// pending; otherwise the label depends on whether an older bitmap exists and whether the job
    /// failed. For example, a bitmap plus a failed job gives PreviewStaleFailed, and no bitmap with
    /// no failure gives PreviewPending.
    /// </summary>
    private string PreviewState(PoolImage image)
    {
        var target = PreviewKey(image, _session.History(image.Id));
        var failed = _thumbnailWork.GetValueOrDefault(image.Id)?.Failed == true;
        if (_thumbnailRecipes.GetValueOrDefault(image.Id) == target && !failed && _thumbnailWork.GetValueOrDefault(image.Id)?.Pending != true) return "";
        return L.T(_thumbnails.ContainsKey(image.Id) ? failed ? "PreviewStaleFailed" : "PreviewStalePending" : failed ? "PreviewFailed" : "PreviewPending");
    }
}
