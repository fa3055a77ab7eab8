using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

/// <summary>
/// Edits the four enhancement settings of one image as a draft over its history. The session is
/// only read until Commit; the preview is rendered off the UI thread from a detached copy of the
/// original.
/// </summary>
sealed class AdjustmentWindow : Window
{
    private readonly CaptureSession _session;
    private readonly PoolImage _image;
    private readonly BrokerSettings _settings;
    private readonly string _settingsPath;
    private readonly TwainSource? _source;
    private readonly bool _readOnly;
    private readonly Func<bool> _canWrite;
    private readonly CancellationTokenSource _closing = new();
    private readonly TextBlock _status = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private EditedImages.OriginalSnapshot? _original;
    private BitmapSource? _current;
    private Exception? _renderError;
    // Revision 1 is the draft as opened, so the first pass renders it as soon as the original is in.
    private long _requested = 1, _rendered;
    private bool _looping, _dragging, _syncing, _committing, _allowClose;
    private Point? _gesture;
    private EnhancementSnapshot _gestureStart = EnhancementSnapshot.Original;

    internal readonly Slider[] Sliders = new Slider[4];
    internal readonly TextBox[] Values = new TextBox[4];
    internal readonly Button UndoButton = new(), RedoButton = new(), ResetButton = new(), PresetButton = new(), CancelButton = new(), SaveButton = new();
    internal readonly CheckBox OriginalPreview = new();
    internal readonly ImageViewport Viewport = new();
    internal readonly ScrollViewer SideScroll = new();
    internal Image Preview => Viewport.Image;
    internal EnhancementDraft Draft { get; }
    internal bool TestInputBoundary { get; set; }
    internal bool Rendering { get; private set; } = true;
    internal int PresentedFrames { get; private set; }
    internal long PresentedRevision { get; private set; }
    internal event Action? Changed;
    internal bool ReadOnly => _readOnly || !_canWrite();
    // A field holding text that is not a value in range counts as a change not yet taken.
    internal bool Dirty => Draft.Dirty || !FieldsValid();

    public AdjustmentWindow(CaptureSession session, Guid imageId, BrokerSettings settings, string settingsPath, TwainSource? source, bool readOnly, Func<bool>? canWrite)
    {
        _session = session; _settings = settings; _settingsPath = settingsPath; _source = source; _readOnly = readOnly;
        // Without a predicate the session's own rule decides, so a session that turns busy makes
        // the editor read-only.
        _canWrite = canWrite ?? (() => session.OrganizationAllowed);
        _image = session.Images.Single(i => i.Id == imageId);
        // Reading the history is the only contact with the session until Commit.
        Draft = new EnhancementDraft(EnhancementSnapshot.FromHistory(session.History(imageId)));
        Title = L.T("AdjustImage");
        Width = 1000; Height = 650; MinWidth = 600; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Surface"); SetResourceReference(ForegroundProperty, "Text");
        DockPanel root = new() { Margin = new Thickness(12) }; Content = root;

        // Save and close is docked first, so it is the rightmost button with Cancel to its left.
        DockPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        SaveButton.Content = L.T("SaveClose"); SaveButton.FontWeight = FontWeights.SemiBold; CancelButton.Content = L.T("Cancel");
        foreach (var button in new[] { SaveButton, CancelButton })
        {
            button.MinHeight = 32; button.Padding = new Thickness(14, 4, 14, 4); button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right); footer.Children.Add(button);
        }
        footer.Children.Add(_status);

        StackPanel side = new() { Margin = new Thickness(12, 0, 4, 0) };
        SideScroll.Content = side; SideScroll.Width = 280;
        SideScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; SideScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        DockPanel.SetDock(SideScroll, Dock.Right); root.Children.Add(SideScroll);
        root.Children.Add(Viewport);
        WrapPanel history = new() { Margin = new Thickness(0, 0, 0, 10) }; side.Children.Add(history);
        EditorIcons.Icon(UndoButton, EditorIcons.Undo, L.T("UndoShort"));
        EditorIcons.Icon(RedoButton, EditorIcons.Redo, L.T("RedoShort"));
        EditorIcons.Icon(ResetButton, "M 5,5 A 7,7 0 1 1 3,11 M 5,1 L 5,5 9,5", L.T("RevertShort"));
        history.Children.Add(UndoButton); history.Children.Add(RedoButton); history.Children.Add(ResetButton);
        string[] names = ["Brightness", "Contrast", "HistogramContrast", "Sharpness"];
        for (int i = 0; i < names.Length; i++)
        {
            int index = i;
            Grid row = new() { Margin = new Thickness(0, 8, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock label = new() { Text = L.T(names[i]), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Values[i] = new TextBox { Width = 64, TextAlignment = TextAlignment.Right }; Grid.SetColumn(Values[i], 1);
            row.Children.Add(label); row.Children.Add(Values[i]); side.Children.Add(row);
            // The ranges are those EnhancementSettings accepts: sharpness 0 to 300, the others
            // -100 to 100.
            Sliders[i] = new Slider { Minimum = i == 3 ? 0 : -100, Maximum = i == 3 ? 300 : 100, SmallChange = 1, LargeChange = 10, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 2, 0, 12) };
            side.Children.Add(Sliders[i]);
            AutomationProperties.SetName(Values[i], label.Text); AutomationProperties.SetName(Sliders[i], label.Text);
            Sliders[i].ValueChanged += (_, _) => SliderMoved(index);
            // A thumb drag is one undo step however many values it passes through; handled events
            // count too, so the slider's own handling cannot hide the end of a drag.
            Sliders[i].AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => { if (ReadOnly) return; Draft.BeginGesture(); _dragging = true; }), true);
            Sliders[i].AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { if (!_dragging) return; _dragging = false; Draft.EndGesture(); Request(); }), true);
            Values[i].TextChanged += (_, _) => Typed(index);
            // Everything typed between entering and leaving a field is one undo step.
            Values[i].GotKeyboardFocus += (_, _) => { if (!ReadOnly) Draft.BeginGesture(); };
            Values[i].LostKeyboardFocus += (_, _) => { Draft.EndGesture(); UpdateControls(); };
        }
        OriginalPreview.Content = L.T("CompareOriginal"); OriginalPreview.Margin = new Thickness(0, 12, 0, 10);
        OriginalPreview.Checked += (_, _) => Present(); OriginalPreview.Unchecked += (_, _) => Present();
        side.Children.Add(OriginalPreview);
        PresetButton.Content = L.T("SaveDefault"); PresetButton.MinHeight = 32; side.Children.Add(PresetButton);

        UndoButton.Click += (_, _) => Step(Draft.Undo);
        RedoButton.Click += (_, _) => Step(Draft.Redo);
        ResetButton.Click += (_, _) => Step(Draft.Revert);
        PresetButton.Click += (_, _) => SavePreset();
        CancelButton.Click += (_, _) => { _allowClose = true; Close(); };
        SaveButton.Click += async (_, _) => { if (await Commit()) { _allowClose = true; Close(); } };
        // The right button adjusts on the image itself; the left button stays the viewer's pan.
        Viewport.Surface.MouseRightButtonDown += GestureDown;
        Viewport.Surface.MouseMove += GestureMove;
        Viewport.Surface.MouseRightButtonUp += GestureUp;
        // Capture can go without a button-up; the gesture so far is kept as one undo step.
        Viewport.Surface.LostMouseCapture += (_, _) => { if (_gesture is not null) EndGesture(); };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Escape first cancels a running gesture and only closes the window when none is active.
            if (_gesture is not null) CancelGesture(); else Close();
            e.Handled = true;
        };
        Closing += (_, e) =>
        {
            // A commit in flight keeps the window, so it cannot disappear mid-write.
            if (_committing) { e.Cancel = true; return; }
            if (!_allowClose && Dirty && UiDialog.Show(this, L.T("DiscardEdits"), L.T("AdjustImage"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) e.Cancel = true;
        };
        Closed += (_, _) => _closing.Cancel();
        Sync(); UpdateControls(); Load();
    }

    /// <summary>
    /// Writes the draft into the image's history, only when writing is allowed and every field
    /// holds a valid value. Returns false, with the draft kept, when anything refuses.
    /// </summary>
    internal async Task<bool> Commit()
    {
        // A draft whose preview failed, such as one over the size limit, is not written.
        if (ReadOnly || _committing || _renderError is not null) return false;
        if (!FieldsValid()) { _status.Text = L.T("ValueInvalid"); return false; }
        var snapshot = Draft.Current;
        _committing = true; UpdateControls();
        try
        {
            // Reading and hashing the original again proves it is still readable and unchanged,
            // even for a Save that writes nothing.
            await Task.Run(() =>
            {
                using var file = File.OpenRead(CaptureSession.SafeFile(_session.Root, _image.FileName));
                if (Convert.ToHexString(SHA256.HashData(file)) != _image.Sha256) throw new IOException("Original hash mismatch.");
            }, _closing.Token);
            // Asked again, because the session may have changed state meanwhile.
            if (ReadOnly) return false;
            // An unchanged draft writes nothing, so the manifest is not rewritten.
            bool write = !snapshot.Equals(EnhancementSnapshot.FromHistory(_session.History(_image.Id)));
            if (write) _session.SetEnhancement(_image.Id, snapshot);
            Draft.Committed();
            if (write) Changed?.Invoke();
            return true;
        }
        catch (Exception error) { _status.Text = L.Error(error); return false; }
        finally { _committing = false; UpdateControls(); }
    }

    private double? Read(int index) => double.TryParse(Values[index].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
        && value >= Sliders[index].Minimum && value <= Sliders[index].Maximum ? value : null;
    private bool FieldsValid() => Enumerable.Range(0, Values.Length).All(i => Read(i) is not null);

    /// <summary>
    /// Puts the draft's values into the controls. The field being typed in keeps its text, and
    /// unless forced so does a field holding invalid text, so typed input is never replaced
    /// without notice.
    /// </summary>
    private void Sync(int typing = -1, bool force = true)
    {
        _syncing = true;
        var values = Draft.Current.Settings.Values;
        for (int i = 0; i < values.Length; i++)
        {
            Sliders[i].Value = values[i];
            if (i != typing && (force || Read(i) is not null)) Values[i].Text = values[i].ToString("0.##", CultureInfo.CurrentCulture);
        }
        _syncing = false;
    }
    private void Set(int index, double value, int typing)
    {
        var values = Draft.Current.Settings.Values; values[index] = value;
        Draft.Set(Draft.Current.WithSettings(new EnhancementSettings(values[0], values[1], values[2], values[3])));
        Sync(typing, false); Request();
    }
    private void SliderMoved(int index)
    {
        if (_syncing) return;
        // A read-only editor puts the slider back instead of changing the draft.
        if (ReadOnly) { Sync(); return; }
        Set(index, Sliders[index].Value, -1);
    }
    private void Typed(int index)
    {
        if (_syncing) return;
        if (ReadOnly) { Sync(); return; }
        if (Read(index) is double value) Set(index, value, index);
        else UpdateControls();
    }
    private void Step(Action action)
    {
        if (ReadOnly) return;
        action(); Sync(); Request();
    }

    private Point Position(MouseEventArgs e) => TestInputBoundary ? MainWindow.GesturePoint : e.GetPosition(Viewport);
    private void GestureDown(object sender, MouseButtonEventArgs e)
    {
        // Invalid text in a field blocks the gesture, which would otherwise overwrite it.
        if (ReadOnly || _gesture is not null || !FieldsValid()) return;
        // A step still open from typing in a field is closed first, so cancelling this gesture
        // cannot take the typed values back with it.
        Draft.EndGesture();
        _gesture = Position(e); _gestureStart = Draft.Current; _dragging = true;
        Draft.BeginGesture(); Viewport.Surface.CaptureMouse(); e.Handled = true;
    }
    private void GestureMove(object sender, MouseEventArgs e)
    {
        if (_gesture is not Point start) return;
        if (ReadOnly) { CancelGesture(); return; }
        Drag(Position(e) - start);
    }
    private void GestureUp(object sender, MouseButtonEventArgs e)
    {
        if (_gesture is not Point start) return;
        if (ReadOnly) { CancelGesture(); return; }
        // The release point counts, so a last movement not yet seen as a move is not lost.
        Drag(Position(e) - start); EndGesture(); e.Handled = true;
    }
    /// <summary>
    /// 0.3 per unit of travel from the press: rightwards raises contrast, upwards raises
    /// brightness. Viewport units do not change with zoom, so the same hand movement gives the same
    /// change at any zoom; 100 units right give +30.
    /// </summary>
    private void Drag(Vector moved)
    {
        var s = _gestureStart.Settings;
        Draft.Set(_gestureStart.WithSettings(new EnhancementSettings(Math.Clamp(s.Brightness + Math.Round(-moved.Y * .3), -100, 100),
            Math.Clamp(s.Contrast + Math.Round(moved.X * .3), -100, 100), s.HistogramContrast, s.Sharpness)));
        Sync(); Request();
    }
    private void EndGesture()
    {
        // Cleared before the capture is released, because releasing raises LostMouseCapture again.
        _gesture = null; _dragging = false; Draft.EndGesture();
        Viewport.Surface.ReleaseMouseCapture(); Request();
    }
    private void CancelGesture()
    {
        _gesture = null; _dragging = false; Draft.CancelGesture();
        Viewport.Surface.ReleaseMouseCapture(); Sync(); Request();
    }

    private void Request()
    {
        _requested++; Rendering = true; UpdateControls();
        RenderLatest();
    }
    private async void Load()
    {
        try { _original = await EditedImages.LoadOriginalAsync(_session.Root, _image, _closing.Token); }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { return; }
        catch (Exception error) { _status.Text = L.Error(error); Rendering = false; return; }
        RenderLatest();
    }
    /// <summary>
    /// One render runs at a time, and each pass takes the newest draft, so requests made meanwhile
    /// collapse into one and an older frame never replaces a newer one. During a drag the bounded
    /// preview keeps frames coming; the full-size frame follows when the drag ends.
    /// </summary>
    private async void RenderLatest()
    {
        if (_looping || _original is null) return;
        _looping = true;
        try
        {
            while (_rendered < _requested)
            {
                long revision = _requested;
                try
                {
                    var frame = await _original.RenderAsync(Draft.Current.ToHistory(_image.Id, _image.Sha256), !_dragging, _closing.Token);
                    if (_renderError is not null) _status.Text = "";
                    _current = frame; _renderError = null;
                    // While the original is compared the frame is only kept, not counted as shown.
                    if (OriginalPreview.IsChecked != true) { PresentedRevision = revision; PresentedFrames++; }
                    Present();
                }
                catch (OperationCanceledException) when (_closing.IsCancellationRequested) { return; }
                // The previous frame stays on screen; Save stays off until a draft renders again.
                catch (Exception error) { _renderError = error; _status.Text = L.Error(error); }
                _rendered = revision;
            }
        }
        // After closing the session may already be disposed, so its state is not asked again.
        finally { _looping = false; Rendering = _rendered < _requested; if (!_closing.IsCancellationRequested) UpdateControls(); }
    }
    /// <summary>
    /// The comparison shows the detached original in the same viewport, so zoom and pan stay; the
    /// draft's latest frame is kept for when it is turned off. The history is not touched.
    /// </summary>
    private void Present()
    {
        if ((OriginalPreview.IsChecked == true ? _original?.Original : _current) is BitmapSource frame)
            Viewport.SetFrame(frame, _image.Metadata.Width, _image.Metadata.Height);
    }

    private void UpdateControls()
    {
        bool editable = !ReadOnly && !_committing;
        foreach (Control control in Sliders.Cast<Control>().Concat(Values)) control.IsEnabled = editable;
        UndoButton.IsEnabled = editable && Draft.UndoCount > 0;
        RedoButton.IsEnabled = editable && Draft.CanRedo;
        ResetButton.IsEnabled = editable;
        PresetButton.IsEnabled = editable && _source is not null;
        // A draft whose preview failed, such as one over the size limit, cannot be saved.
        SaveButton.IsEnabled = editable && _renderError is null;
        CancelButton.IsEnabled = !_committing;
    }

    /// <summary>
    /// Saves the draft as the capture preset of the verified source, replacing only that source's
    /// entry. A neutral draft removes it, and the same steps keep the stored version and bytes.
    /// </summary>
    private void SavePreset()
    {
        // An unknown source is never replaced by another one.
        if (_source is not TwainSource source || ReadOnly) return;
        if (!FieldsValid()) { _status.Text = L.T("ValueInvalid"); return; }
        try
        {
            var history = Draft.Current.ToHistory(_image.Id, _image.Sha256);
            // Read from the file, so the other sources' presets and fields this version does not
            // know are written back as they are.
            var cfg = BrokerSettings.Load(_settingsPath);
            var old = cfg.PresetFor(source);
            if (history.Steps.Length == 0)
            {
                if (old is null) { _status.Text = L.T("Saved"); return; }
                cfg.CapturePresets = cfg.CapturePresets.Where(p => p.Source != source).ToArray();
            }
            else
            {
                if (old is not null && old.ParameterLayerStart == history.ParameterLayerStart
                    && old.Steps.Select(s => (s.Kind, s.Value)).SequenceEqual(history.Steps.Select(s => (s.Kind, s.Value))))
                { _status.Text = L.T("Saved"); return; }
                var preset = new CapturePreset(source, Guid.NewGuid(), history.Steps, history.ParameterLayerStart);
                cfg.CapturePresets = old is null ? [.. cfg.CapturePresets, preset] : cfg.CapturePresets.Select(p => p.Source == source ? preset : p).ToArray();
            }
            cfg.Validate();
            CaptureSession.AtomicJson(_settingsPath, cfg);
            // The open settings follow only once the file is written, so a failed save leaves
            // them as they were.
            _settings.CapturePresets = cfg.CapturePresets;
            _status.Text = L.T("Saved");
        }
        catch (Exception error) { _status.Text = L.Error(error); }
    }
}
