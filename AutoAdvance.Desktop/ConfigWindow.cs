/*
 * Edits broker settings in a WPF window. The constructor snapshots the settings file's raw bytes
 * and loaded values, builds the form, and turns the form read-only when a reason is given. Saving
 * applies the fields to a copy of the original settings and validates it. If nothing changed, the
 * window just closes. Otherwise the file is rewritten off the UI thread, but only if its bytes
 * still match the snapshot. While a save runs, both buttons are disabled and closing is refused;
 * the blocked callback can veto a save with a message shown in Notice.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public sealed class ConfigWindow : Window
{
    private readonly string _path;
    private readonly BrokerSettings _original;
    /// <summary>
    /// Bytes of the file when the window opened, or null if it was absent; Save compares against
    /// them to detect an outside edit since then.
    /// </summary>
    private readonly byte[]? _baseline;
    /// <summary>
    /// Returns a message when saving must be refused right now, or null to allow it.
    /// </summary>
    private readonly Func<string?> _blocked;

    /// <summary>
    /// A null reason makes this editable, and the callback never blocks a save.
    /// </summary>
    public ConfigWindow() : this(Paths.Settings, null, () => null) { }

    internal bool ReadOnly { get; }
    internal BrokerSettings? SavedSettings { get; private set; }
    internal bool Saving { get; private set; }
    /// <summary>
    /// The latest Save task, so callers can await it; Save catches its own errors.
    /// </summary>
    internal Task PendingSave { get; private set; } = Task.CompletedTask;
    internal readonly ComboBox Architecture = new(), DsmChoice = new();
    internal readonly TextBox SourceName = new(), Delay = new(), Timeout = new();
    internal readonly Button SaveButton = new(), CloseButton = new();
    internal readonly TextBlock Notice = new() { TextWrapping = TextWrapping.Wrap };

    internal ConfigWindow(string path, string? reason, Func<string?> blocked)
    {
        _path = path; _blocked = blocked; ReadOnly = reason != null;
        _baseline = File.Exists(path) ? File.ReadAllBytes(path) : null;
        _original = BrokerSettings.Load(path);
        Title = "AutoAdvance " + MainWindow.BuildLabel + " · " + L.T("ConfigTitle");
        Width = 600; Height = 650; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Surface"); SetResourceReference(ForegroundProperty, "Text");
        DockPanel root = new() { Margin = new Thickness(24) }; Content = root;
        StackPanel actions = new(); DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        Notice.Text = reason ?? ""; actions.Children.Add(Notice);
        SaveButton.Content = L.T("Save"); SaveButton.IsEnabled = !ReadOnly; actions.Children.Add(SaveButton);
        CloseButton.Content = L.T("ClosePreview"); CloseButton.IsCancel = true;
        CloseButton.Click += (_, _) => Close(); actions.Children.Add(CloseButton);
        // Only the fields are disabled in read-only mode, so the Close button in the actions panel
        // stays usable.
        StackPanel panel = new() { IsEnabled = !ReadOnly };
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock { Text = L.T("ConfigTitle"), FontSize = 22, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 18) });
        Architecture.ItemsSource = new[] { "x86", "x64" }; Architecture.SelectedItem = _original.WorkerArchitecture;
        Field("Architecture", Architecture);
        DsmChoice.ItemsSource = new[] { "legacy", "modern" }; DsmChoice.SelectedItem = _original.Dsm;
        Field("Dsm", DsmChoice); SourceName.Text = _original.PreferredSource; Field("Preferred", SourceName);
        Delay.Text = _original.RelaunchSeconds.ToString(); Field("Delay", Delay);
        Timeout.Text = _original.CaptureTimeoutSeconds.ToString(); Field("Timeout", Timeout);
        panel.Children.Add(new TextBlock { Text = L.T("ConfigContract"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 16) });
        SaveButton.Click += (_, _) => PendingSave = Save();
        // Keeps the window open while the background write is in flight.
        Closing += (_, e) => { if (Saving) e.Cancel = true; };

        void Field(string key, Control field)
        {
            panel.Children.Add(new TextBlock { Text = L.T(key), Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(field);
        }
    }

    private async Task Save()
    {
        // Guards against a second click re-entering while a save is already running.
        if (ReadOnly || Saving) return;
        string? activity = _blocked();
        if (activity != null) { Notice.Text = activity; return; }
        try
        {
            // Both numbers must parse as int; for example "5s" throws here, and the catch shows
            // the exception's type name in Notice.
            if (!int.TryParse(Delay.Text, out int delay) || !int.TryParse(Timeout.Text, out int timeout))
                throw new InvalidDataException(L.T("Integer"));
            // A JSON round trip yields a separate object, so edits leave _original intact for the
            // comparison below.
            BrokerSettings cfg = JsonSerializer.Deserialize<BrokerSettings>(JsonSerializer.Serialize(_original))!;
            cfg.WorkerArchitecture = (string)Architecture.SelectedItem; cfg.Dsm = (string)DsmChoice.SelectedItem;
            cfg.PreferredSource = SourceName.Text; cfg.RelaunchSeconds = delay; cfg.CaptureTimeoutSeconds = timeout;
            cfg.Validate();
            // Identical serialized forms mean there is nothing to write.
            if (JsonSerializer.Serialize(cfg) == JsonSerializer.Serialize(_original)) { Close(); return; }
            Saving = true; SaveButton.IsEnabled = false; CloseButton.IsEnabled = false;
            await Task.Run(() =>
            {
                byte[]? observed = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
                // Aborts if the file appeared, vanished, or changed content; for example, a null
                // baseline with the file now present throws.
                if ((_baseline == null) != (observed == null) || _baseline != null && !_baseline.SequenceEqual(observed!))
                    throw new IOException("Settings changed; reopen configuration.");
                CaptureSession.AtomicJson(_path, cfg);
            });
            // Saving is cleared before Close because the Closing handler cancels while it is true.
            SavedSettings = cfg; Saving = false; Close();
        }
        catch (Exception error) { Notice.Text = L.F("ConfigError", error.GetType().Name); }
        finally { Saving = false; SaveButton.IsEnabled = !ReadOnly; CloseButton.IsEnabled = true; }
    }
}
