/*
 * Runs a TWAIN scanning worker on a hidden Windows Forms message loop and reports everything as
 * one JSON object per line on standard output. Depending on its arguments it either lists the
 * available sources or acquires native images from a source into an output directory. Main creates
 * the hidden owner window and the watchdog timer, then runs Start on the first idle so the loop is
 * already pumping. Start opens the session and source, wires the transfer events and enables the
 * source. The event handlers and the timer share the static `_count`, `_failed` and `_stopping`
 * flags, which Finish reads after stepping the session down to state 2 to choose the exit code.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using NTwain;
using NTwain.Data;

namespace AutoAdvance.Worker;

static class Program
{
    /// <summary>
    /// Serializes Emit so JSON lines written from different threads never interleave.
    /// </summary>
    static readonly object OutputLock = new();
    /// <summary>
    /// Seconds allowed before the watchdog fires; Start parses it, defaulting to 900 and requiring
    /// 5..3600.
    /// </summary>
    static int _timeout;
    static Form? _owner;
    static System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// Guards against running Finish twice, since several paths (timer, SourceDisabled, start
    /// errors) can queue it.
    /// </summary>
    static bool _finishing;
    /// <summary>
    /// Starts at 1, so a message loop that ends without reaching Finish reports failure.
    /// </summary>
    static int _exitCode = 1;
    static bool _enumerated;
    static readonly Stopwatch Clock = new();
    static string _outdir = "";
    /// <summary>
    /// True while Start runs, so a timer tick cannot begin teardown in the middle of setup.
    /// </summary>
    static bool _starting;
    static Mutex? _captureLock;
    static TwainSession? _session;
    /// <summary>
    /// Count of saved images; `_failed` and `_stopping` act as 0/1 flags, set with Interlocked from
    /// the event handlers.
    /// </summary>
    static int _count, _failed, _stopping;

    /// <summary>
    /// Wraps the data as {type, timestamp, data} and flushes at once so a process reading the pipe
    /// sees each line immediately.
    /// </summary>
    static void Emit(string type, object data)
    {
        lock (OutputLock)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { type, timestamp = DateTimeOffset.Now, data }));
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Returns the token after the first occurrence of key, e.g. ["--source","X"] gives "X"; an
    /// absent key or a key in last position gives the fallback.
    /// </summary>
    static string Arg(string[] args, string key, string fallback = "")
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Lets exceptions from event handlers escape Application.Run so the catch below reports
        // them.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        using var owner = new Form { ShowInTaskbar = false, Text = "AutoAdvance worker parent" };
        // Reading Handle creates the window handle without showing the form; the message hook and
        // BeginInvoke both need it.
        _ = owner.Handle;
        using var appContext = new ApplicationContext();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        _owner = owner;
        _timer = timer;
        EventHandler? start = null;
        // The handler unsubscribes itself, so Start runs only on the first idle.
        start = (_, _) => { Application.Idle -= start; Start(args); };
        Application.Idle += start;
        timer.Tick += (_, _) =>
        {
            if (_finishing || _starting) return;
            // Once past the timeout the run is marked failed and stopping; received files stay in
            // the output directory.
            if (Clock.Elapsed.TotalSeconds > _timeout) { _failed = 1; _stopping = 1; Emit("error", new { stage = "watchdog", message = "Timed out; received files retained." }); }
            if (File.Exists(Path.Combine(_outdir, "stop.request"))) _stopping = 1;
            // Teardown waits until the session is at state 5 or lower, so it never interrupts an
            // active transfer; otherwise it retries on the next 100 ms tick.
            if (_stopping != 0 && _session?.State is <= 5) Finish();
        };
        // The finally releases the capture mutex only if Start created and acquired it.
        try { Application.Run(appContext); } catch (Exception ex) { Emit("error", new { stage = "messageLoop", message = ex.ToString() }); _exitCode = 1; }
        finally { _captureLock?.ReleaseMutex(); _captureLock?.Dispose(); }
        return _exitCode;
    }

    static void Start(string[] args)
    {
        _starting = true;
        // UTF-8 without a byte-order mark, so the first JSON line is not prefixed by a BOM.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            var dsm = Arg(args, "--dsm", "legacy");
            if (dsm is not ("legacy" or "modern")) throw new ArgumentException("DSM must be legacy or modern.");
            // A 64-bit process is only allowed with the modern DSM.
            if (Environment.Is64BitProcess && dsm == "legacy") throw new ArgumentException("x64 requires modern TWAINDSM.");
            PlatformInfo.Current.PreferNewDSM = dsm == "modern";
            Emit("started", new { platform = Environment.Is64BitProcess ? "x64" : "x86", dsm, pid = Process.GetCurrentProcess().Id });
            _session = new TwainSession(TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly()));
            _session.StopOnTransferError = false;
            _session.StateChanged += (_, _) => Emit("state", new { state = _session.State });
            // Check throws on any non-success code, and the catch at the end of Start reports it
            // and queues Finish.
            Check(_session.Open(new WindowsFormsMessageLoopHook(_owner!.Handle)), "OpenDSM");
            if (args.Contains("--enumerate"))
            {
                foreach (var s in _session) Emit("source", new { name = s.Name });
                _enumerated = true;
                // Finish is queued on the loop rather than called directly, so it runs after
                // Start's finally has cleared `_starting`.
                _owner.BeginInvoke(Finish);
                return;
            }
            if (!args.Contains("--acquire")) throw new ArgumentException("Use --enumerate or --acquire --source NAME --outdir PATH.");
            // A named mutex in the Local namespace allows one acquisition per login session;
            // WaitOne(0) tests it without blocking.
            _captureLock = new Mutex(false, @"Local\AutoAdvance.Capture.Worker.v1");
            bool acquired;
            try { acquired = _captureLock.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; Emit("warning", new { message = "Previous acquisition process ended unexpectedly." }); }
            if (!acquired) { _captureLock.Dispose(); _captureLock = null; throw new IOException("Another acquisition is active in this login session."); }
            var name = Arg(args, "--source");
            // Rejects an empty name and any name containing "AutoAdvance" or "Shim", ignoring
            // case.
            if (string.IsNullOrWhiteSpace(name) || name.Contains("AutoAdvance", StringComparison.OrdinalIgnoreCase) || name.Contains("Shim", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid source or broker recursion refused.");
            // A missing --outdir gives an empty string, which GetFullPath rejects with an
            // exception.
            _outdir = Path.GetFullPath(Arg(args, "--outdir"));
            Directory.CreateDirectory(_outdir);
            // Matches the exact, case-sensitive source name and takes the first match.
            var src = _session.FirstOrDefault(s => s.Name == name) ?? throw new InvalidOperationException($"Source introuvable: {name}");
            Check(src.Open(), "OpenDS");
            if (src.Capabilities.ICapXferMech.CanSet) Check(src.Capabilities.ICapXferMech.SetValue(XferMech.Native), "SetNative");
            // The current mechanism is checked even when it could not be set, so a source that
            // stays non-native aborts the run.
            if (src.Capabilities.ICapXferMech.GetCurrent() != XferMech.Native) throw new NotSupportedException("This POC only implements native acquisition; no silent conversion/fallback.");
            if (src.Capabilities.CapXferCount.CanSet)
            {
                // -1 requests an unlimited transfer count; the result is only reported, and a
                // failure does not stop the run.
                var rc = src.Capabilities.CapXferCount.SetValue(-1);
                Emit("capability", new { cap = "CAP_XFERCOUNT", requested = -1, returnCode = rc.ToString(), conditionCode = rc == ReturnCode.Success ? null : src.GetStatus()?.ConditionCode.ToString() });
            }
            Emit("capability", new { cap = "ICAP_XFERMECH", value = "Native" });
            try { Emit("capability", new { cap = "CAP_UICONTROLLABLE", value = src.Capabilities.CapUIControllable.GetCurrent().ToString() }); }
            catch (Exception ex) { Emit("warning", new { message = "CAP_UICONTROLLABLE query failed: " + ex.Message }); }
            _session.TransferReady += (_, e) => {
                // A stop flag or a stop.request file cancels all remaining transfers before the
                // next one starts.
                if (Volatile.Read(ref _stopping) != 0 || File.Exists(Path.Combine(_outdir, "stop.request"))) {
                    Interlocked.Exchange(ref _stopping, 1);
                    e.CancelAll = true;
                }
                Emit("transferReady", new { cancelAll = e.CancelAll });
            };
            _session.DataTransferred += (_, e) =>
            {
                try
                {
                    if (e.TransferType != XferMech.Native || e.NativeData == IntPtr.Zero)
                        throw new IOException("No native image was returned.");
                    using var s = e.GetNativeImageStream() ?? throw new IOException("Unrecognized native image; no lossy fallback.");
                    var id = Guid.NewGuid().ToString("N");
                    // The GUID name plus CreateNew means an existing file is never overwritten.
                    var tmp = Path.Combine(_outdir, id + ".partial");
                    using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var b = new byte[65536]; long total = 0; int n;
                        // The limit is 200 × 1024 × 1024 = 209,715,200 bytes and is checked before
                        // each chunk is written.
                        while ((n = s.Read(b, 0, b.Length)) > 0) { total += n; if (total > 200L * 1024 * 1024) throw new IOException("Native image exceeds 200 MiB."); fs.Write(b, 0, n); }
                        // Flushing to disk before the rename means a file with its final name is
                        // already complete.
                        fs.Flush(true);
                    }
                    var head = new byte[4]; using (var r = File.OpenRead(tmp)) if (r.Read(head, 0, head.Length) != head.Length) throw new EndOfStreamException();
                    // "BM" selects .bmp; otherwise a first byte of 'I' (0x49) or 'M' (0x4D), the
                    // TIFF byte-order marks, selects .tif.
                    string ext = head[0] == 0x42 && head[1] == 0x4D ? ".bmp" : head[0] is 0x49 or 0x4D ? ".tif" : throw new IOException("Unknown native image container.");
                    var final = Path.Combine(_outdir, id + ext);
                    File.Move(tmp, final);
                    var meta = e.ImageInfo;
                    // Every field is null when ImageInfo is null.
                    var sidecar = new { width = meta?.ImageWidth, height = meta?.ImageLength, bitsPerPixel = meta?.BitsPerPixel, pixelType = meta?.PixelType.ToString(), dpiX = meta?.XResolution.ToString(), dpiY = meta?.YResolution.ToString(), semantic = "Reported TWAIN values; units/calibration unverified; source output unchanged" };
                    using (var fs = new FileStream(final + ".metadata.json", FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(fs, sidecar); fs.Flush(true); }
                    // The count rises only after both the image and its sidecar are written, and
                    // the emitted index is the new count.
                    Interlocked.Increment(ref _count);
                    Emit("image", new { path = final, index = _count, width = meta?.ImageWidth, height = meta?.ImageLength, bitsPerPixel = meta?.BitsPerPixel, pixelType = meta?.PixelType.ToString(), mode = "Native", semantic = "Source output unchanged; no raw/filtered guarantee" });
                } catch (Exception ex) { Interlocked.Exchange(ref _failed, 1); Interlocked.Exchange(ref _stopping, 1); Emit("error", new { stage = "DataTransferred", message = ex.Message }); }
            };
            _session.TransferError += (_, e) => { Interlocked.Exchange(ref _failed, 1); Interlocked.Exchange(ref _stopping, 1); Emit("error", new { stage = "TransferError", message = e.Exception?.Message, returnCode = e.ReturnCode.ToString(), conditionCode = e.SourceStatus?.ConditionCode.ToString() }); };
            // A cancellation sets `_stopping`, so Finish reports "cancelled" rather than
            // "success".
            _session.TransferCanceled += (_, _) => { Interlocked.Exchange(ref _stopping, 1); Emit("cancelled", new { count = _count }); };
            // The source becoming disabled ends the run through Finish on the message loop.
            _session.SourceDisabled += (_, _) => { Emit("disabled", new { reason = _session.DisableReason.ToString(), count = _count }); _owner!.BeginInvoke(Finish); };
            // Parsed before Enable, so the watchdog has its limit when the timer starts.
            if (!int.TryParse(Arg(args, "--timeout-seconds", "900"), out _timeout) || _timeout is < 5 or > 3600) throw new ArgumentException("Timeout must be 5..3600 seconds.");
            Clock.Start();
            _timer!.Start();
            // Shows the source's own UI with the hidden form as its owner; from here on the events
            // and the timer drive the run.
            Check(src.Enable(SourceEnableMode.ShowUI, false, _owner!.Handle), "EnableDS");
        }
        catch (Exception ex) { _failed = 1; Emit("error", new { stage = "worker", message = ex.ToString() }); _owner?.BeginInvoke(Finish); }
        finally { _starting = false; }
    }

    static void Finish()
    {
        if (_finishing) return;
        _finishing = true;
        _timer!.Stop();
        try
        {
            if (_session?.State >= 5)
            {
                // From state 5 or above the session is forced down to state 4 (source open but
                // disabled), and the result is verified.
                _session.ForceStepDown(4);
                if (_session.State != 4) throw new IOException("Source did not reach disabled state.");
            }
            if (_session?.State == 4) Check(_session.CurrentSource.Close(), "CloseDS");
            if (_session?.State == 3) Check(_session.Close(), "CloseDSM");
            // State 2 means the DSM is loaded but closed; any other remaining state counts as
            // failed teardown.
            if (_session is not null && _session.State != 2) throw new IOException("DSM teardown incomplete.");
        }
        catch (Exception ex) { _failed = 1; Emit("error", new { stage = "teardown", message = ex.ToString(), count = _count }); }
        // Re-checks the stop request so one that arrived late still turns the outcome into a
        // cancellation.
        if (!_enumerated && File.Exists(Path.Combine(_outdir, "stop.request")))
            Interlocked.Exchange(ref _stopping, 1);
        // Success needs no failure and either an enumeration or at least one image without a stop.
        // For example, three images followed by stop.request give exit 2 ("cancelled"), and zero
        // images without an error also give 2.
        var ok = _failed == 0 && (_enumerated || (_count > 0 && _stopping == 0));
        _exitCode = ok ? 0 : _failed != 0 ? 1 : 2;
        Emit("complete", new { outcome = ok ? _enumerated ? "enumerated" : "success" : _failed != 0 ? "error" : "cancelled", count = _count });
        // Ends Application.Run, so Main releases the mutex and returns `_exitCode`.
        Application.ExitThread();
    }

    static void Check(ReturnCode rc, string stage)
    {
        if (rc == ReturnCode.Success) { Emit("operation", new { stage, returnCode = rc.ToString() }); return; }
        var condition = "unavailable";
        // The condition code is best effort; if the status query fails, "unavailable" is kept.
        try { if (_session?.CurrentSource is not null) condition = _session.CurrentSource.GetStatus()?.ConditionCode.ToString() ?? condition; } catch { }
        throw new InvalidOperationException($"{stage}: {rc}; condition={condition}");
    }
}
