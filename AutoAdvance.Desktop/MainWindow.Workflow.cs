/*
 * Runs a scripted regression pass over the main window's image organization and editor workflow,
 * then supplies the helpers that open image editors, show the diagnostics dialog and pick which
 * images need previews. The test builds a throwaway data folder and a window with no scanner
 * sources, drives it with synthetic routed WPF events, and checks manifest JSON, selection, undo
 * history and file hashes after each step. The workspace helpers share the `_editors` map and the
 * current `_session`. Editor callbacks re-render only while the window is open and that same
 * session is still current.
 */
using AutoAdvance.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AutoAdvance.Desktop;

public partial class MainWindow
{
    internal async Task RunWorkflowTests(List<string> report)
    {
        // A passed check is recorded in the caller's report; a failed one throws and ends the run.
        void Assert(bool ok, string name) => Check(ok, name, report);
        // A new GUID in "N" form gives each run its own folder, so leftovers from earlier runs
        // cannot affect this one.
        string root = Path.Combine(Paths.Data, "image-edits-regression-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string settings = Path.Combine(root, "settings.json");
        CaptureSession.AtomicJson(settings, new BrokerSettings());
        // The source lister always returns an empty list, so the window starts with no scanner
        // sources; settings and sessions live inside the test folder.
        var w = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>(Array.Empty<TwainSource>()), settings, Path.Combine(root, "sessions"));
        w.Show();
        // The short delay lets the shown window load and lay out before its canvas buttons are
        // queried.
        await Task.Delay(80);
        var dir = TestImages.Generate(Path.Combine(root, "input"));
        w.AddImage(Path.Combine(dir, "01_gray8.png"), "Synthetic");
        w.AddImage(Path.Combine(dir, "02_gray16.tif"), "Synthetic");
        // Copies the image list before any reordering, so later steps can still refer to the first
        // two images by Id and file name.
        var original = w._session.Images.ToArray();
        // Reaches the slot button on the mouth canvas by its slot tag.
        Button CanvasButton(int slot) => w.MouthCanvas.Children.OfType<Button>().Single(b => (int)b.Tag == slot);
        Click(CanvasButton(0));
        Assert(w._selected == original[0].Id, "routed direct selection does not move");
        // MoveClick enters placement mode for the selected image, and the next canvas click
        // chooses the target slot.
        w.MoveClick(w, new RoutedEventArgs());
        Click(CanvasButton(2));
        Assert(w._session.Images.Single(i => i.Id == original[0].Id).Slot == 2, "internal placement API uses core command (visible Move removed)");
        // One Undo restores placement; Redo replays exactly that command.
        Click(w.UndoButton); Click(w.RedoButton);
        w.MoveClick(w, new RoutedEventArgs());
        Click(CanvasButton(1));
        // Slot 1 is occupied here, so the placement swaps the two images and original[1] lands in
        // slot 2.
        Assert(w._session.Images.Single(i => i.Id == original[1].Id).Slot == 2, "internal occupied-target API swaps");
        w.MoveClick(w, new RoutedEventArgs());
        var key = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w), 0, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        w.RaiseEvent(key);
        Assert(w._placement is null && key.Handled, "Escape cancels placement");
        var before = JsonSerializer.Serialize(w._session.Manifest());
        // A file drop from outside the process must be refused before its data is read: no effect
        // is offered and the serialized manifest stays identical.
        var bad = DragArgs(new DataObject(DataFormats.FileDrop, new[] { @"C:\external.png" }), CanvasButton(3), DragDrop.DropEvent);
        CanvasButton(3).RaiseEvent(bad);
        Assert(bad.Effects == DragDropEffects.None && JsonSerializer.Serialize(w._session.Manifest()) == before, "routed external FileDrop rejected without reading data");
        var img = w._session.Images[0];
        // Builds the in-process drag payload (session, image, organization slot) that the canvas
        // accepts; SetData with autoConvert false stores it only under PlacementFormat.
        w._dragPayload = new(w._session.Id, img.Id, w._session.OrganizationSlot(img.Slot));
        w._dragData = new DataObject();
        w._dragData.SetData(PlacementFormat, w._dragPayload, false);
        var hint = DragArgs(w._dragData, CanvasButton(3), DragDrop.DragOverEvent); CanvasButton(3).RaiseEvent(hint);
        Assert(hint.Effects == DragDropEffects.Move, "routed private drag target highlight/hint");
        var dropEvent = DragArgs(w._dragData, CanvasButton(3), DragDrop.DropEvent); CanvasButton(3).RaiseEvent(dropEvent);
        Assert(w._session.Images.Single(i => i.Id == img.Id).Slot == 3, "routed private in-process drop commits");
        Assert(w.StatusText.Text == L.T("MoveCompleted"), "routed drag reports concise actual move outcome");
        var beforeBad = JsonSerializer.Serialize(w._session.Manifest());
        // Reuses the same drag data after it was dropped: it still records the slot from before
        // the move, and the image now sits in slot 3, so this drop must be rejected.
        var stale = DragArgs(w._dragData, CanvasButton(0), DragDrop.DropEvent); CanvasButton(0).RaiseEvent(stale);
        Assert(stale.Effects == DragDropEffects.None && beforeBad == JsonSerializer.Serialize(w._session.Manifest()), "routed stale drop rejected");
        // The record `with` expression swaps in a payload that names an unknown session, while
        // `_dragData` still holds the earlier payload object.
        w._dragPayload = w._dragPayload with { Session = Guid.NewGuid() };
        var cross = DragArgs(w._dragData, CanvasButton(0), DragDrop.DropEvent); CanvasButton(0).RaiseEvent(cross);
        Assert(cross.Effects == DragDropEffects.None, "routed cross-session drop rejected");
        // Clears both drag fields so later steps do not run with a leftover drag.
        w._dragData = null!; w._dragPayload = null;
        // Disabled while busy; text-box Ctrl+Z remains native.
        w.Busy(true);
        Assert(!w.CanOrganize && !w.UndoButton.IsEnabled, "organization disabled during capture/countdown");
        w.Busy(false);
        // Making the log editable and typing into it creates a text undo step, so the Undo command
        // below runs with the text box as its target.
        w.LogBox.IsReadOnly = false; w.LogBox.Text = "edit"; w.LogBox.AppendText(" text");
        w.LogBox.Focus(); ApplicationCommands.Undo.Execute(null, w.LogBox);
        Assert(beforeBad == JsonSerializer.Serialize(w._session.Manifest()), "routed Ctrl+Z command in textbox preserves organization");
        w.LogBox.IsReadOnly = true;
        w.UndoButton.Focus(); ApplicationCommands.Undo.Execute(null, w);
        Assert(w._session.Images.Single(i => i.Id == img.Id).Slot != 3, "routed organization Undo command");
        Assert(w.StatusText.Text == L.T("ActionUndone"), "routed Undo reports concise outcome");
        Click(CanvasButton(w._session.Images.Single(i => i.Id == img.Id).Slot));
        w.MoveClick(w, new RoutedEventArgs());
        var movedManifest = JsonSerializer.Serialize(w._session.Manifest());
        var undoBefore = w._session.UndoCount;
        var beforeSelection = w._selected;
        // While this stream is open with read-only sharing, other opens of session.json for
        // writing are refused. The click inside the using block is a placement whose save cannot
        // finish, and the assert checks that the manifest, selection and undo count all stay as
        // they were.
        using (var reader = new FileStream(Path.Combine(w._session.Root, "session.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Click(CanvasButton(3));
            Assert(movedManifest == JsonSerializer.Serialize(w._session.Manifest()) && w._selected == beforeSelection && w._session.UndoCount == undoBefore, "routed failed move preserves selection, manifest, NextSlot, history");
        }
        // Placement is cleared by hand after the failed move, and a re-render is queued on the
        // dispatcher.
        w._placement = null; w.Dispatcher.BeginInvoke(new Action(w.Render));
        // Selected-image removal is separate from clearing source and reversible; the confirmation
        // is answered through the window's Prompt.
        w.Prompt.Answer = "Yes"; Click(w.DeleteButton);
        Assert(w._session.Images.All(i => i.Id != img.Id) && w._selected is null, "selected-image routed Delete removes only reference");
        Click(w.UndoButton); Assert(w._session.Images.Any(i => i.Id == img.Id) && w._selected == img.Id, "routed Undo deletion restores selection and original");
        // Unified editor: routed double-click opens a single editor.
        CanvasButton(w._session.Images.Single(i => i.Id == original[1].Id).Slot).RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Control.MouseDoubleClickEvent });
        Assert(w.OwnedWindows.OfType<AdjustmentWindow>().Count() == 1, "routed double-click opens unified editor");
        w.OwnedWindows.OfType<AdjustmentWindow>().Single().Close();
        await TemplateEditor.WorkflowRoutes(w, root, report);

        var sourcePath = CaptureSession.SafeFile(w._session.Root, original[1].FileName);
        var sourceHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath)));
        Click(CanvasButton(w._session.Images.Single(i => i.Id == original[1].Id).Slot));
        Click(w.AdjustButton);
        var editorWindow = w.OwnedWindows.OfType<AdjustmentWindow>().Single();
        while (editorWindow.Rendering || editorWindow.Preview.Source is null) await Task.Delay(30);
        var viewer = editorWindow.Viewport;
        viewer.UpdateLayout();
        Assert(viewer.Bitmap.PixelWidth == original[1].Metadata.Width, "viewer uses separately decoded pixels, not 900px thumbnail");
        viewer.ChangeZoom(4, new Point(100, 100)); viewer.Pan(120, 150);
        // Zooming about an anchor must keep the same image pixel under that point; the earlier
        // zoom and pan move the view away from clamped edges, where this cannot hold.
        var anchor = new Point(150, 120); var pixelBefore = viewer.PixelAt(anchor); viewer.ChangeZoom(5, anchor); var pixelAfter = viewer.PixelAt(anchor);
        Assert(Math.Abs(pixelBefore.X - pixelAfter.X) < .01 && Math.Abs(pixelBefore.Y - pixelAfter.Y) < .01, "cursor anchored zoom invariant away from clamped edges");
        viewer.Pan(double.MaxValue,double.MaxValue); Assert(viewer.Scroll.HorizontalOffset == viewer.Scroll.ScrollableWidth && viewer.Scroll.VerticalOffset == viewer.Scroll.ScrollableHeight, "pan clamps to bounds");
        viewer.Pan(-100,-100); Assert(viewer.Scroll.HorizontalOffset == 0 && viewer.Scroll.VerticalOffset == 0, "negative pan clamps");
        // Resizing must leave a manual zoom alone, while Fit mode (checked next) must recompute
        // its zoom for the new size.
        var manualZoom = viewer.Zoom; editorWindow.Width = 800; await Task.Delay(80);
        Assert(viewer.Zoom == manualZoom && !viewer.IsFit, "manual zoom survives resize");
        Click(viewer.FitButton); var fitZoom = viewer.Zoom; editorWindow.Width = 1100; await Task.Delay(80);
        Assert(viewer.IsFit && viewer.Zoom != fitZoom, "Fit recalculates on resize");
        Click(viewer.Plus); Assert(!viewer.IsFit, "routed plus exits Fit");
        Click(viewer.Minus); viewer.ChangeZoom(5, anchor);
        var pan = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(viewer), 0, Key.Right) { RoutedEvent = Keyboard.KeyDownEvent };
        viewer.RaiseEvent(pan); Assert(pan.Handled, "keyboard pan route");
        // Responsive states, themes and 1,000/1,280 renders while preserving originals.
        foreach (var theme in new[] { "light", "dark" })
            foreach (var size in new[] { (1000, 650), (1280, 800) }) 
        {
            Theme.Apply(theme);
            editorWindow.Width = size.Item1; editorWindow.Height = size.Item2;
            w.Width = size.Item1; w.Height = size.Item2;
            w.Render(); w.Status(L.T("HistoryHelp")); w.ConnectionText.Text = L.T("Standalone");
            await Task.Delay(70);
            Screenshot(w, $"image-edits-regression-main-{theme}-{size.Item1}.png");
            Screenshot(editorWindow, $"image-edits-regression-preview-{theme}-{size.Item1}.png");
        }
        var escape = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(viewer), 0, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        editorWindow.RaiseEvent(escape); Assert(!editorWindow.IsVisible, "viewer Escape closes");
        // The source file's SHA-256 is compared with the value read before the editor opened, and
        // every session image must still resolve to an existing file.
        Assert(sourceHash == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath))) && w._session!.Images.All(i => File.Exists(CaptureSession.SafeFile(w._session.Root, i.FileName))), "original SHA256 unchanged after reorder and preview zoom/pan");
        // Bounded independent preview decode exactly to displayed pixels.
        foreach (var size in new[] { (2048, 1024), (6000, 4100) })
        {
            // Gray8 uses one byte per pixel, so the stride equals the width and the buffer holds
            // width times height bytes.
            var bitmap = BitmapSource.Create(size.Item1, size.Item2, 96, 96, PixelFormats.Gray8, null, new byte[size.Item1 * size.Item2], size.Item1);
            var path = Path.Combine(root, $"synthetic-{size.Item1}.png");
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path)) encoder.Save(stream);
            var beforeHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            var high = new ImageViewport();
            var added = w._session.AddFile(path, Images.Inspect(path).Metadata, "Synthetic");
            var frame = await EditedImages.PreviewAsync(w._session.Root, added, w._session.History(added.Id));
            high.SetFrame(frame, size.Item1, size.Item2);
            var highWindow = new Window { Owner = w, Width = 1000, Height = 700, Content = high };
            highWindow.Show(); await Task.Delay(50);
            // Preview decoding is capped at 4096 pixels wide: the 2048 image keeps 2048, and the
            // 6000 image is decoded at 4096.
            Assert(high.Bitmap.PixelWidth == (size.Item1 <= 4096 ? size.Item1 : 4096), "bounded independent preview decode " + size.Item1);
            high.ChangeZoom(1, new Point(0, 0)); high.Pan(0, 0);
            var dpi = VisualTreeHelper.GetDpi(high);
            // One physical pixel spans 1/DpiScale device-independent units. At 100 percent zoom
            // that step must advance the decoded pixel by exactly 1; for example, at a scale of
            // 1.5 a step of about 0.667 units moves one pixel.
            var p0 = high.PixelAt(new Point(0, 0)); var p1 = high.PixelAt(new Point(1 / dpi.DpiScaleX, 1 / dpi.DpiScaleY));
            Assert(Math.Abs(p1.X - p0.X - 1) < 0.0001 && Math.Abs(p1.Y - p0.Y - 1) < 0.0001, "100 percent means one decoded pixel per physical display pixel at observed DPI " + dpi.DpiScaleX);
            highWindow.Close();
            Assert(beforeHash == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), "large preview original hash unchanged");
        }
        var corrupt = Path.Combine(root, "corrupt.png");
        File.WriteAllText(corrupt, "synthetic corrupt");
        var failed = false;
        // Any exception from Inspect counts as rejecting the corrupt file.
        try { Images.Inspect(corrupt); } catch { failed = true; }
        Assert(failed, "corrupt preview rejected without modification");
        var manifestBeforeCancel = JsonSerializer.Serialize(w._session.Manifest());
        w._dragPayload = new(w._session.Id, img.Id, w._session.OrganizationSlot(w._session.Images.Single(i => i.Id == img.Id).Slot));
        w.CancelDrag();
        Assert(manifestBeforeCancel == JsonSerializer.Serialize(w._session.Manifest()), "cancel/outside in-process gesture changes nothing");
        // Writes a delivery state of "ready" into the session folder, and after a render the
        // window must refuse organization and disable Undo and Redo.
        CaptureSession.AtomicJson(Path.Combine(w._session.Root, "delivery.json"), new StateFile<string>("ready"));
        w.Render();
        Assert(!w.CanOrganize && !w.UndoButton.IsEnabled && !w.RedoButton.IsEnabled, "host-frozen UI rejects organization");
        report.Add("NOT TESTED physical OS drag, mouse capture/pan and physical keyboard; routed synthetic WPF events and owned-window renders only.");
        w.Close();
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "image-edits-regression-wpf-tests.txt"), report);
    }

    /// <summary>
    /// True while at least one open editor can write; OpenEditor uses it to allow only one writable
    /// editor at a time.
    /// </summary>
    private bool Editing => _editors.Values.Any(w => !w.ReadOnly);
    private void InitializeWorkspace()
    {
        EditorIcons.Icon(UndoButton,"M 8,2 L 2,8 8,14 M 3,8 L 12,8 Q 20,8 18,18",L.T("UndoShort"));
        EditorIcons.Icon(RedoButton,"M 12,2 L 18,8 12,14 M 17,8 L 8,8 Q 0,8 2,18",L.T("RedoShort"));
        // Queued on the dispatcher so the visible range is computed after the expanded panel has
        // laid out.
        OverflowExpander.Expanded+=(_,_)=>Dispatcher.BeginInvoke(QueueVisiblePreviews);
        MouthFit.SizeChanged+=(_,_)=>QueueVisiblePreviews();
    }
    private void OpenEditor()
    {
        // Does nothing without a selection, or when the selected Id is no longer in the session.
        if(_selected is not Guid id || !_session!.Images.Any(i=>i.Id==id)) return;
        // An editor already open for this image is brought to the front instead of opening a
        // second one.
        if(_editors.TryGetValue(id,out var open)) {open.Activate();return;}
        if(Editing) return;
        // Captures the session now, so the callbacks below can tell whether it has since been
        // replaced.
        var session=_session;var readOnly=!CanOrganize;
        // The editor opens read-only when organization is not allowed. Its predicate re-checks at
        // call time that the window is open, the same session is current, nothing is busy or
        // delivering, the broker has not sent, and the session still allows organization.
        var window=new AdjustmentWindow(session,id,_settings!,_settingsPath!,_sources.Verified?_sources.Selected:null,readOnly,()=>session is not null&&!_closed&&ReferenceEquals(session,_session)&&!_busy&&!_delivering&&_broker?.Sent!=true&&session.OrganizationAllowed){Owner=this};
        _editors.Add(id,window);
        window.Changed+=()=>{if(session is not null&&ReferenceEquals(session,_session)&&!_closed)Render();};
        // Closing removes the entry first, so a later OpenEditor for this image creates a fresh
        // window.
        window.Closed+=(_,_)=>{_editors.Remove(id);if(session is not null&&ReferenceEquals(session,_session)&&!_closed)Render();};
        window.Show();UpdateOrganization();
    }
    /// <summary>
    /// Iterates over a copy because each Closed handler removes its entry from `_editors`. It
    /// returns false at the first editor that is still visible after Close, and leaves the
    /// remaining editors open.
    /// </summary>
    private bool CloseEditors(){foreach(var w in _editors.Values.ToArray()) {w.Close();if(w.IsVisible)return false;}return true;}
    private void DiagnosticsClick(object sender,RoutedEventArgs e)
    {
        // Collects the window's status texts, preview and log into one scrolling panel shown in a
        // modal dialog.
        var panel=new StackPanel();foreach(UIElement x in new UIElement[]{ConnectionText,SourceStatusText,SelectionText,DeliveryOrderText,SelectedPreview,LogBox})panel.Children.Add(x);
        var refresh=new Button{Content=L.T("PreviewRefresh")};refresh.Click+=RefreshPreviewsClick;panel.Children.Add(refresh);
        LogBox.Height=150;
        var w=new Window{Owner=this,Title=L.T("Diagnostics"),Width=680,Height=520,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},WindowStartupLocation=WindowStartupLocation.CenterOwner};
        w.SetResourceReference(BackgroundProperty,"Surface");w.SetResourceReference(ForegroundProperty,"Text");
        // A UIElement can belong to only one panel, so the finally block detaches them all even if
        // the dialog throws, which lets them be added again next time.
        try{w.ShowDialog();}finally{panel.Children.Clear();}
    }
    private void AboutClick(object sender,RoutedEventArgs e)
    {
        new AboutWindow{Owner=this}.ShowDialog();
    }

    private void VisiblePreviewsChanged(object sender,ScrollChangedEventArgs e)
    {
        // Vertical scrolling is ignored; only horizontal movement or a change in viewport width
        // can change which overflow images are in view.
        if(e.HorizontalChange!=0||e.ViewportWidthChange!=0) QueueVisiblePreviews();
    }
    private HashSet<Guid> RelevantImages()
    {
        var result=new HashSet<Guid>();
        if(_session is null) return result;
        foreach(var image in _session.Images)
        {
            // Images in template slots and the selected image always count; with no template
            // snapshot the slot count is 0, so every other image is treated as overflow.
            if(image.Slot<(_session.TemplateSnapshot?.Slots.Length??0) || image.Id==_selected) {result.Add(image.Id);continue;}
            if(OverflowExpander.IsExpanded)
            {
                // Overflow images are laid out in 150-unit columns after the template slots. With
                // 4 slots, slot 6 starts at 300; with offset 200 and viewport 100 the window is
                // 200 to 350, so that image counts.
                double left=(image.Slot-(_session.TemplateSnapshot?.Slots.Length??0))*150;
                // The viewport is treated as at least 150 wide, so one column is always checked
                // even before layout gives a real width.
                if(left+150>=OverflowScroll.HorizontalOffset && left<=OverflowScroll.HorizontalOffset+Math.Max(150,OverflowScroll.ViewportWidth)) result.Add(image.Id);
            }
        }
        return result;
    }
}
