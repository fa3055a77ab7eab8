// Stand-in for the NTwain library, the TWAIN data source manager it drives and a scanner behind it: NTwain is not
// served by the package registries here, and a scanner is a device. It carries only the members AutoAdvance.Worker
// calls. The sources are the sub-folders of the folder named by AUTOADVANCE_STUB_SOURCES; each file in a source's
// folder is one page, delivered in name order as a native transfer of that file's bytes, with the image info read
// from the file's own BMP or TIFF header.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NTwain.Data;

namespace NTwain.Data
{
    // Numbers as TWAIN defines them.
    public enum ReturnCode { Success = 0, Failure = 1 }
    public enum ConditionCode { Success = 0, Bummer = 1, BadValue = 10, SeqError = 11 }
    public enum DataGroups { Image = 2 }
    public enum XferMech { Native = 0 }
    public enum PixelType { BlackWhite = 0, Gray = 1, RGB = 2, Palette = 3 }
    public enum Message { CloseDSReq = 0x0102 }

    public sealed class TWStatus { public ConditionCode ConditionCode { get; internal set; } }

    public sealed class TWIdentity
    {
        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly) => new TWIdentity();
    }

    public sealed class TWImageInfo
    {
        public int ImageWidth { get; internal set; }
        public int ImageLength { get; internal set; }
        public short BitsPerPixel { get; internal set; }
        public PixelType PixelType { get; internal set; }
        public float XResolution { get; internal set; }
        public float YResolution { get; internal set; }

        // The scanner reports what the page file's own header says.
        internal static TWImageInfo Read(byte[] b)
        {
            if (b[0] == 'B' && b[1] == 'M')
            {
                // BITMAPINFOHEADER: a negative height marks a top-down bitmap; resolutions are in pixels per metre.
                int headerSize = I32(b, 14, true), bits = U16(b, 28, true);
                if (headerSize < 40) throw new InvalidDataException("BMP header too old to carry a resolution.");
                int colours = bits > 8 ? 0 : I32(b, 46, true) is var used && used > 0 ? used : 1 << bits, palette = 14 + headerSize;
                bool grey = Enumerable.Range(0, colours).All(i => b[palette + 4 * i] == b[palette + 4 * i + 1] && b[palette + 4 * i + 1] == b[palette + 4 * i + 2]);
                return new TWImageInfo { ImageWidth = I32(b, 18, true), ImageLength = Math.Abs(I32(b, 22, true)), BitsPerPixel = (short)bits,
                    PixelType = bits == 1 ? PixelType.BlackWhite : bits > 8 ? PixelType.RGB : grey ? PixelType.Gray : PixelType.Palette,
                    XResolution = (float)Math.Round(I32(b, 38, true) * 0.0254, 2), YResolution = (float)Math.Round(I32(b, 42, true) * 0.0254, 2) };
            }
            if (b[0] == b[1] && (b[0] == 'I' || b[0] == 'M'))
            {
                // The first IFD: each entry is tag, type, count, then the value itself when it fits in four bytes,
                // else its offset.
                bool le = b[0] == 'I';
                int ifd = I32(b, 4, le);
                var entries = Enumerable.Range(0, U16(b, ifd, le)).Select(i => ifd + 2 + 12 * i).ToDictionary(e => U16(b, e, le));
                double Value(int tag, double fallback)
                {
                    if (!entries.TryGetValue(tag, out var e)) return fallback;
                    int type = U16(b, e + 2, le), size = type == 3 ? 2 : type == 5 ? 8 : 4;
                    int at = size * I32(b, e + 4, le) <= 4 ? e + 8 : I32(b, e + 8, le);
                    return type == 3 ? U16(b, at, le) : type == 5 ? (double)(uint)I32(b, at, le) / (uint)I32(b, at + 4, le) : I32(b, at, le);
                }
                int bits = (int)(Value(258, 1) * Value(277, 1)), photometric = (int)Value(262, 1);
                double perInch = Value(296, 2) == 3 ? 2.54 : 1;
                return new TWImageInfo { ImageWidth = (int)Value(256, 0), ImageLength = (int)Value(257, 0), BitsPerPixel = (short)bits,
                    PixelType = photometric == 2 ? PixelType.RGB : photometric == 3 ? PixelType.Palette : bits == 1 ? PixelType.BlackWhite : PixelType.Gray,
                    XResolution = (float)(Value(282, 0) * perInch), YResolution = (float)(Value(283, 0) * perInch) };
            }
            throw new InvalidDataException("Neither a BMP nor a TIFF file.");
        }

        static int U16(byte[] b, int at, bool le) => le ? b[at] | b[at + 1] << 8 : b[at] << 8 | b[at + 1];
        static int I32(byte[] b, int at, bool le) => le ? U16(b, at, true) | U16(b, at + 2, true) << 16 : U16(b, at, false) << 16 | U16(b, at + 2, false);
    }
}

namespace NTwain
{
    public enum SourceEnableMode { ShowUI = 1 }

    public sealed class PlatformInfo
    {
        public static PlatformInfo Current { get; } = new PlatformInfo();
        public bool PreferNewDSM { get; set; }
    }

    // Names the window whose message loop carries the session's events.
    public sealed class WindowsFormsMessageLoopHook
    {
        readonly IntPtr _handle;
        public WindowsFormsMessageLoopHook(IntPtr handle) { _handle = handle; }
        internal void BeginInvoke(Action action) => Control.FromHandle(_handle).BeginInvoke(action);
    }

    public sealed class TransferReadyEventArgs : EventArgs { public bool CancelAll { get; set; } }

    public sealed class DataTransferredEventArgs : EventArgs
    {
        readonly int _length;
        internal DataTransferredEventArgs(IntPtr data, int length, TWImageInfo info) { NativeData = data; _length = length; ImageInfo = info; }
        public XferMech TransferType => XferMech.Native;
        public IntPtr NativeData { get; }
        public TWImageInfo ImageInfo { get; }
        // The native data already is a whole BMP or TIFF file, so the stream is its bytes unchanged.
        public Stream GetNativeImageStream()
        {
            var bytes = new byte[_length];
            Marshal.Copy(NativeData, bytes, 0, _length);
            return new MemoryStream(bytes, false);
        }
    }

    public sealed class TransferErrorEventArgs : EventArgs
    {
        internal TransferErrorEventArgs(Exception exception, ReturnCode code, TWStatus status) { Exception = exception; ReturnCode = code; SourceStatus = status; }
        public Exception Exception { get; }
        public ReturnCode ReturnCode { get; }
        public TWStatus SourceStatus { get; }
    }

    public sealed class CapWrapper<T>
    {
        readonly DataSource _source;
        readonly Func<T, bool> _accepts;
        T _current;
        internal CapWrapper(DataSource source, T current, Func<T, bool> accepts) { _source = source; _current = current; _accepts = accepts; }
        public bool CanSet => _accepts != null;
        public T GetCurrent() => _current;
        public ReturnCode SetValue(T value)
        {
            if (!CanSet || !_accepts(value)) return _source.Fail(ConditionCode.BadValue);
            _current = value;
            return _source.Succeed();
        }
    }

    public sealed class Capabilities
    {
        internal Capabilities(DataSource source)
        {
            // This scanner transfers natively only, any number of pages, and can run without its own UI.
            ICapXferMech = new CapWrapper<XferMech>(source, XferMech.Native, v => v == XferMech.Native);
            CapXferCount = new CapWrapper<int>(source, -1, v => v == -1 || v > 0);
            CapUIControllable = new CapWrapper<bool>(source, true, null);
        }
        public CapWrapper<XferMech> ICapXferMech { get; }
        public CapWrapper<int> CapXferCount { get; }
        public CapWrapper<bool> CapUIControllable { get; }
    }

    public sealed class DataSource
    {
        readonly TwainSession _session;
        readonly string _folder;
        ConditionCode _condition;
        internal DataSource(TwainSession session, string folder) { _session = session; _folder = folder; Name = Path.GetFileName(folder); Capabilities = new Capabilities(this); }
        public string Name { get; }
        public Capabilities Capabilities { get; }
        public TWStatus GetStatus() => new TWStatus { ConditionCode = _condition };
        internal ReturnCode Fail(ConditionCode condition) { _condition = condition; return ReturnCode.Failure; }
        internal ReturnCode Succeed() { _condition = ConditionCode.Success; return ReturnCode.Success; }

        public ReturnCode Open()
        {
            if (_session.State != 3) return Fail(ConditionCode.SeqError);
            _session.CurrentSource = this;
            _session.SetState(4);
            return Succeed();
        }

        // Returns once enabled; the pages follow on the message loop, as a scanner announces them after EnableDS.
        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle)
        {
            if (_session.State != 4 || _session.CurrentSource != this) return Fail(ConditionCode.SeqError);
            var pages = new Queue<string>(Directory.GetFiles(_folder).OrderBy(f => f, StringComparer.Ordinal));
            _session.SetState(5);
            _session.Hook.BeginInvoke(() => _session.Transfer(pages));
            return Succeed();
        }

        public ReturnCode Close()
        {
            if (_session.State != 4 || _session.CurrentSource != this) return Fail(ConditionCode.SeqError);
            _session.CurrentSource = null;
            _session.SetState(3);
            return Succeed();
        }
    }

    public sealed class TwainSession : IEnumerable<DataSource>
    {
        public TwainSession(TWIdentity application) { }

        public int State { get; private set; } = 1;
        public bool StopOnTransferError { get; set; }
        public DataSource CurrentSource { get; internal set; }
        public Data.Message DisableReason { get; private set; }
        internal WindowsFormsMessageLoopHook Hook { get; private set; }

        public event EventHandler StateChanged;
        public event EventHandler<TransferReadyEventArgs> TransferReady;
        public event EventHandler<DataTransferredEventArgs> DataTransferred;
        public event EventHandler<TransferErrorEventArgs> TransferError;
        // NTwain raises it only when the source itself cancels a transfer, which this scanner never does; the
        // application's CancelAll just ends the pending transfers.
        public event EventHandler TransferCanceled { add { } remove { } }
        public event EventHandler SourceDisabled;

        internal void SetState(int state)
        {
            if (State == state) return;
            State = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        // Loads the data source manager (state 2), then opens it (state 3).
        public ReturnCode Open(WindowsFormsMessageLoopHook hook)
        {
            if (State != 1) return ReturnCode.Failure;
            Hook = hook;
            SetState(2);
            SetState(3);
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            if (State != 3) return ReturnCode.Failure;
            SetState(2);
            return ReturnCode.Success;
        }

        public IEnumerator<DataSource> GetEnumerator()
        {
            var root = Environment.GetEnvironmentVariable("AUTOADVANCE_STUB_SOURCES");
            var folders = State < 3 || string.IsNullOrEmpty(root) ? new string[0] : Directory.GetDirectories(root);
            return folders.OrderBy(f => f, StringComparer.Ordinal).Select(f => new DataSource(this, f)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Steps down one TWAIN state at a time: reset the pending transfers (7, 6 to 5), disable the source (5 to 4),
        // close it (4 to 3), close the data source manager (3 to 2).
        public void ForceStepDown(int targetState)
        {
            while (State > Math.Max(targetState, 2))
            {
                if (State == 4) CurrentSource = null;
                SetState(State - 1);
            }
        }

        // The batch runs in one pass of the message loop, as the data source manager delivers it after MSG_XFERREADY.
        internal void Transfer(Queue<string> pages)
        {
            while (pages.Count > 0 && State >= 5)
            {
                SetState(6);
                var ready = new TransferReadyEventArgs();
                TransferReady?.Invoke(this, ready);
                if (ready.CancelAll)
                {
                    SetState(5);
                    return;
                }
                var page = pages.Dequeue();
                byte[] bytes;
                TWImageInfo info;
                try { bytes = File.ReadAllBytes(page); info = TWImageInfo.Read(bytes); }
                catch (Exception ex)
                {
                    TransferError?.Invoke(this, new TransferErrorEventArgs(ex, ReturnCode.Failure, new TWStatus { ConditionCode = ConditionCode.Bummer }));
                    if (StopOnTransferError) pages.Clear();
                    if (pages.Count == 0) SetState(5);
                    continue;
                }
                SetState(7);
                var handle = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, handle, bytes.Length);
                    DataTransferred?.Invoke(this, new DataTransferredEventArgs(handle, bytes.Length, info));
                }
                finally { Marshal.FreeHGlobal(handle); }
                // MSG_ENDXFER: back to 6 while pages remain, 5 after the last.
                SetState(pages.Count > 0 ? 6 : 5);
            }
            // After its last page the scanner asks to be closed, and the session disables it.
            Hook.BeginInvoke(() =>
            {
                if (State != 5) return;
                DisableReason = Data.Message.CloseDSReq;
                SetState(4);
                SourceDisabled?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
