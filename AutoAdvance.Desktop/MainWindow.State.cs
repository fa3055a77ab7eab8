/*
 * Holds the window's shared state: capture source and preset, preview cancellation, Guid-keyed
 * thumbnail caches, broker and worker connections, session and settings, drag-and-drop placement
 * data, and status flags. Several text and image controls are created here in code, so they exist
 * once the window object is constructed.
 */
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
    private TwainSource _captureSource;
    private CapturePreset _capturePreset;
    private long _previewGeneration;
    private CancellationTokenSource _previewCancel;
    private readonly Dictionary<Guid, string> _thumbnailRecipes = new();
    private readonly Dictionary<Guid, PreviewWork> _thumbnailWork = new();
    private string _selectedPreviewKey;
    private Guid? _selectedPreviewImage;
    private Func<string, PoolImage, ImageHistory, CancellationToken, Task<BitmapSource>> _thumbnailOverride;
    private readonly BrokerConnection _broker;
    /// <summary>
    /// With RunContinuationsAsynchronously, code awaiting this task resumes asynchronously instead
    /// of running inline on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _brokerLifetime = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _delivering;
    private bool _testing;
    private CaptureSession _session;
    private BrokerSettings _settings;
    private readonly WorkerClient _worker = new();
    private readonly WorkerClient _discoveryWorker = new();
    private SourceSelection _sources;
    private bool _populating;
    private bool _closed;
    private bool _loadingTemplate;
    /// <summary>
    /// Being readonly, this delegate can only be assigned in an initializer or constructor.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<TwainSource>>> _enumerateOverride;
    private readonly string _settingsPath;
    private ConfigWindow _configuration;
    private readonly string _sessionsPath;
    private string[] _testImport;
    private string _testExport;
    private Func<Action<JsonElement>, Task<int>> _acquireOverride;
    /// <summary>
    /// The store's directory is fixed when the window is constructed, as the "templates" folder
    /// under Paths.Data.
    /// </summary>
    private readonly TemplateStore _templates = new(System.IO.Path.Combine(Paths.Data, "templates"));
    private readonly Queue<string> _sequence = new();
    private readonly Dictionary<Guid, ImageSource> _thumbnails = new();
    private Guid? _selected;
    private bool _busy;
    private bool _stop;
    private bool _importFailed;
    private bool _workerCompleted;
    private int _workerCount;
    private int _terminalEvents;
    private string _cycle;
    /// <summary>
    /// Paths differing only in letter case count as one entry, so "C:\Scan.tif" and "c:\scan.tif"
    /// are duplicates.
    /// </summary>
    private readonly HashSet<string> _receivedPaths = new(StringComparer.OrdinalIgnoreCase);
    private const string PlacementFormat = "AutoAdvance.Organization.v1";
    private Placement _placement;
    private DataObject _dragData;
    private Placement _dragPayload;
    private Button _dragHighlight;
    private RecoveryRetention _recovery;
    /// <summary>
    /// Unlike the preview token source, this one is readonly and created once, so one instance
    /// serves the whole window lifetime.
    /// </summary>
    private readonly CancellationTokenSource _recoveryCancel = new();
    internal readonly TextBlock ConnectionText = new();
    internal readonly TextBlock SourceStatusText = new();
    internal readonly TextBlock SelectionText = new();
    internal readonly TextBlock DeliveryOrderText = new();
    /// <summary>
    /// Read-only, so text reaches the log box from code but users cannot edit it.
    /// </summary>
    internal readonly TextBox LogBox = new() { IsReadOnly = true };
    internal readonly Image SelectedPreview = new();
    private readonly Dictionary<Guid, AdjustmentWindow> _editors = new();
    private string _lastReadiness;
}
