/*
 * Connects to a local named pipe, checks that the server end belongs to the expected host process,
 * and authenticates with a hex token. Send then delivers a batch of edited images to that host and
 * records the outcome. For each image it re-verifies the original's SHA-256, renders the edits,
 * and converts the frame into either a Memory raster or a bottom-up DIB, enforcing size budgets
 * and the negotiated pixel type and depth. It commits a delivery journal before any bytes are
 * written, streams the batch, and then journals each in-order acknowledgement. One one-hour
 * cancellation source bounds rendering and all pipe I/O, and Dispose cancels it before closing the
 * pipe.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using AutoAdvance.Core;
using Microsoft.Win32.SafeHandles;
namespace AutoAdvance.Desktop;
internal sealed class BrokerConnection : IDisposable
{
    /// <summary>
    /// _sent becomes true only once the journal has been committed as "ready", so later Send calls
    /// are refused. _memoryTransfer selects the raster format and the mechanism code written to the
    /// stream.
    /// </summary>
    private readonly NamedPipeClientStream _pipe; private bool _sent; private bool _disposed; private readonly bool _memoryTransfer; private readonly string _pixelType, _bitDepth; private readonly ConnectionEvidence _connection;
    /// <summary>
    /// Returns the process ID of the pipe's server end. It is compared against the PID the caller
    /// expects for the host.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    internal bool Sent=>_sent;
    /// <summary>
    /// The deadline starts when the object is constructed and covers the connection's whole
    /// lifetime, not each call separately.
    /// </summary>
    private readonly CancellationTokenSource _deadline=new(TimeSpan.FromHours(1));
    private BrokerConnection(NamedPipeClientStream pipe,bool memoryTransfer,string pixelType,string bitDepth,ConnectionEvidence connection){_pipe=pipe;_memoryTransfer=memoryTransfer;_pixelType=pixelType;_bitDepth=bitDepth;_connection=connection;}
    public static async Task<BrokerConnection> Connect(string name,string token,uint hostPid,string mechanism,string pixelType,string bitDepth,string sourceVersion="",string sourceBits="",string sourceSession="")
    {
        if(mechanism is not ("Native" or "Memory"))throw new InvalidDataException("Mécanisme de transfert hôte invalide.");
        if(pixelType is not("Any" or "Gray" or "RGB")||bitDepth is not("Any" or "8" or "16"or "24"))throw new InvalidDataException("Contraintes de pixels invalides.");
        // The token must be exactly 32 hex characters, and the pipe name must be the fixed prefix
        // followed by that same token.
        if(token.Length!=32||token.Any(c=>!Uri.IsHexDigit(c))||name!="AutoAdvanceBeta-"+token||hostPid==0)throw new InvalidDataException("Parametres de courtier invalides.");
        // CurrentUserOnly limits the connection to a pipe owned by the same user.
        var pipe=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(10000);
            // The PID check runs before the token is written, so the token is never sent to an
            // unexpected server process.
            if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out var actual)||actual!=hostPid)throw new IOException("Identite du processus hote invalide.");
            await pipe.WriteAsync(Encoding.ASCII.GetBytes(token));await pipe.FlushAsync();
            // The version is kept only if it is at most 64 characters and matches
            // digits.digits.digits with an optional lowercase suffix; otherwise it is
            // "unreported". Bits other than "32" or "64" become 0, and an unparsable session
            // becomes 0.
            var versionReported=sourceVersion.Length<=64&&System.Text.RegularExpressions.Regex.IsMatch(sourceVersion,@"^\d+\.\d+\.\d+(-[a-z0-9-]+)?$");
            var connection=new ConnectionEvidence(actual,Environment.ProcessId,IntPtr.Size*8,MainWindow.BuildLabel,versionReported?sourceVersion:"unreported",sourceBits=="32"?32:sourceBits=="64"?64:0,ulong.TryParse(sourceSession,out var session)?session:0,DateTimeOffset.UtcNow);
            return new BrokerConnection(pipe,mechanism=="Memory",pixelType,bitDepth,connection);
        }
        catch{pipe.Dispose();throw;}
    }
    public async Task Send(CaptureSession session,Action<string> status)
    {
        session.BeginRecoveryOperation();
        if(_sent)throw new InvalidOperationException("Ce lot a deja ete fige.");
        // An existing delivery.json means an earlier journal exists, so the batch is refused
        // rather than resent.
        if(File.Exists(Path.Combine(session.Root,"delivery.json")))throw new InvalidOperationException("Ce lot a déjà été préparé pour un hôte. Consultez delivery.json et importez uniquement les images non distribuées dans un nouveau lot; aucun retransfert automatique.");
        var total=session.Images.Count;if(total<1||total>1000)throw new IOException("Le lot doit contenir de 1 a 1000 images.");
        using var guard=session.PrepareOutput();var payloads=new List<byte[]>();long accepted=0;var manifest=session.Manifest();
        var ordered=manifest.Images.OrderBy(i=>i.Slot).ToArray();var ledger=new List<object>();
        foreach(var image in ordered)
        {
            // Estimates the payload from metadata before rendering: rows are padded to 4 bytes,
            // plus a 24-byte Memory header or a 40-byte DIB header (1064 for 8-bit, which adds a
            // 256-entry palette). Example: width 1000 at 24 bpp gives (24000+31)/32*4 = 3000 bytes
            // per row.
            var expected=((long)image.Metadata.Width*image.Metadata.BitsPerPixel+31)/32*4*image.Metadata.Height+(_memoryTransfer?24:image.Metadata.BitsPerPixel==8?1064:40);
            // The limits are 200 MiB per image and 512 MiB for the whole batch.
            if(expected>209715200||expected+accepted>536870912)throw new IOException("Transfer payload exceeds image/512 MiB queue budget; originals retained.");
            // Re-hashes the original on disk and compares the uppercase hex digest with the hash
            // stored in the manifest.
            using(var f=File.OpenRead(CaptureSession.SafeFile(session.Root,image.FileName)))if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f))!=image.Sha256)throw new IOException("Original modifie; transfert refuse.");
            // For the Original variant, rendering uses cursor 0, while the ledger still records
            // the full history.
            var history=manifest.ImageHistories.Single(h=>h.ImageId==image.Id);var outputHistory=manifest.OutputVariant=="Original"?history with{Cursor=0}:history;
            var frame=await EditedImages.RenderAsync(session.Root,image,outputHistory,_deadline.Token);
            var raster=await Task.Run(()=>_memoryTransfer?MemoryRaster(frame):NativeDib(frame),_deadline.Token);var hash=await Task.Run(()=>EditedImages.PixelHash(frame),_deadline.Token);
            // The ledger keeps both the rendered frame's pixel hash and the SHA-256 of the exact
            // bytes that will be transmitted.
            ledger.Add(new{image.Id,image.Sequence,image.EventId,image.FileName,image.Sha256,variant=manifest.OutputVariant,history,beforeCursor=outputHistory.Cursor,ordinal=1,raster=hash,pixel=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raster))});
            // The depth is read from the header just built: offset 12 in the Memory header (after
            // magic, width and height), or biBitCount at offset 14 in the DIB header.
            int headerDepth=_memoryTransfer?BinaryPrimitives.ReadInt32LittleEndian(raster.AsSpan(12))
                :BinaryPrimitives.ReadUInt16LittleEndian(raster.AsSpan(14));
            // A depth of 24 counts as RGB and any other depth as Gray. Because && binds tighter
            // than ||, either mismatch throws. Example: a host asking for Gray/8 that receives a
            // Gray16 frame fails the depth test.
            if(_pixelType!="Any"&&_pixelType!=(headerDepth==24?"RGB":"Gray")||_bitDepth!="Any"&&_bitDepth!=headerDepth.ToString())throw new NotSupportedException("Une image ne correspond pas au type/profondeur négocié par l'hôte. Lot conservé, aucune conversion implicite.");
            accepted+=raster.Length;if(accepted>512L*1024*1024)throw new IOException("Lot de transfert limité à 512 Mio.");
            payloads.Add(raster);
        }
        var journal=new DeliveryJournal(session,ledger,manifest.OutputVariant,_memoryTransfer?"Memory":"Native",ordered.Length,_connection);
        // After this point a later transmission failure still leaves the batch marked as prepared,
        // and no automatic resend happens.
        journal.Commit("ready",[],[]);_sent=true;session.DeliveryPrepared();
        // next is the position of the next new acknowledgement expected. outcomes stores the kind
        // recorded at each earlier position.
        var acknowledged=new List<Guid>();var rejected=new List<Guid>();var outcomes=new List<uint>();uint next=0;var terminalKind="error";
        try
        {
            // Stream header: magic, protocol 2, image count, and mechanism (2 for Memory, 0 for
            // Native). Each raster follows with a length prefix.
            await WriteUInt(0x41414231);await WriteUInt(2);await WriteUInt((uint)payloads.Count);
            await WriteUInt(_memoryTransfer?2u:0u);
            foreach(var raster in payloads)
            {
                await WriteUInt((uint)raster.Length);
                await _pipe.WriteAsync(raster,_deadline.Token);
            }
            // Clearing the list releases the raster buffers once they have been flushed.
            await _pipe.FlushAsync(_deadline.Token);payloads.Clear();
            status(L.F("DeliveryReady",ordered.Length));
            // The loop exits only through an exception. The host closing the pipe surfaces as
            // EndOfStreamException.
            while(true)
            {
                var ack=new byte[8];await _pipe.ReadExactlyAsync(ack,_deadline.Token);
                var kind=BinaryPrimitives.ReadUInt32LittleEndian(ack);var position=BinaryPrimitives.ReadUInt32LittleEndian(ack.AsSpan(4));
                // Positions must arrive in order. A repeated earlier position must repeat its
                // original kind. Example: with next=2, (1,1) is accepted only if position 1 was
                // acknowledged, and (1,3) throws.
                if(kind is not(1 or 2)||position>=ordered.Length||position>next)throw new IOException("Acquittement invalide.");
                if(position==next){(kind==1?acknowledged:rejected).Add(ordered[position].Id);outcomes.Add(kind);next++;}
                else if(outcomes[(int)position]!=kind)throw new IOException("Acquittement contradictoire.");
                // The journal is committed for every message, repeats included, before the
                // position is echoed back.
                journal.Commit("host-progress",acknowledged,rejected);
                // Completion is verified only once every image has been acknowledged and none
                // rejected.
                if(acknowledged.Count==ordered.Length&&rejected.Count==0)
                    await Task.Run(()=>journal.VerifyCompletion());
                // Echoing the position tells the host that its acknowledgement has been journaled.
                await WriteUInt(position);await _pipe.FlushAsync(_deadline.Token);
                status(L.F("DeliveryProgress",acknowledged.Count,ordered.Length));
            }
        }
        catch(EndOfStreamException){terminalKind="disconnected";status(L.F("DeliveryDisconnected",acknowledged.Count,ordered.Length,ordered.Length-acknowledged.Count));}
        catch(IOException){terminalKind="interrupted";status(L.F("DeliveryInterrupted",ordered.Length-acknowledged.Count));}
        catch(OperationCanceledException){terminalKind="cancelled";throw;}
        catch(ObjectDisposedException){terminalKind="cancelled";throw;}
        finally{journal.End(terminalKind);}
    }
    /// <summary>
    /// BitConverter writes in machine byte order.
    /// </summary>
    private async Task WriteUInt(uint value){await _pipe.WriteAsync(BitConverter.GetBytes(value),_deadline.Token);}
    internal static BitmapSource DeliveryFrame(string path)
    {
        using var stream=File.OpenRead(path);return DeliveryFrame(stream);
    }
    /// <summary>
    /// OnLoad decodes fully, so the stream can be closed afterwards. The frame is refused if EXIF
    /// orientation tag 274 has any value other than 1, checked under both the APP1 and the plain
    /// IFD paths.
    /// </summary>
    internal static BitmapSource DeliveryFrame(Stream stream)
    {
        var decoder=BitmapDecoder.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
        if(decoder.Frames.Count!=1)throw new NotSupportedException("Images multipages non prises en charge.");
        var frame=decoder.Frames[0];if(frame.Metadata is BitmapMetadata metadata)foreach(var query in new[]{"/app1/ifd/{ushort=274}","/ifd/{ushort=274}"})if(metadata.ContainsQuery(query)&&Convert.ToUInt16(metadata.GetQuery(query))!=1)throw new NotSupportedException("Orientation EXIF non triviale: transfert refusé. Exportez l'original avec ses métadonnées.");
        return frame;
    }
    internal static byte[] MemoryRaster(string path)
    {
        return MemoryRaster(DeliveryFrame(path));
    }
    /// <summary>
    /// Accepts Gray8, Gray16 and RGB24 (Bgr24 is first converted to Rgb24). The 24-byte header
    /// holds magic, width, height, depth, stride and size.
    /// </summary>
    internal static byte[] MemoryRaster(BitmapSource frame)
    {
        if(frame.Format==System.Windows.Media.PixelFormats.Bgr24)frame=new FormatConvertedBitmap(frame,System.Windows.Media.PixelFormats.Rgb24,null,0);
        int depth=frame.Format==System.Windows.Media.PixelFormats.Gray8?8:frame.Format==System.Windows.Media.PixelFormats.Gray16?16:frame.Format==System.Windows.Media.PixelFormats.Rgb24?24:0;
        if(depth==0)throw new NotSupportedException($"Memory ne prend pas en charge {frame.Format} sans perte. Original conservé.");
        int width=frame.PixelWidth,height=frame.PixelHeight;if(width<1||height<1||width>30000||height>30000)throw new IOException("Dimensions Memory hors limite.");
        // checked makes the stride or size computation throw on overflow instead of wrapping.
        int stride=checked((width*depth+31)/32*4);int size=checked(stride*height);if(size+24L>200L*1024*1024)throw new IOException("Image Memory trop volumineuse.");
        // Padding after each row's active bytes is zeroed so the payload depends only on the
        // pixels. Example: width 3 in Gray8 gives stride 4, with 1 padding byte per row.
        var pixels=new byte[size];frame.CopyPixels(pixels,stride,0);int active=checked(width*(depth/8));for(int y=0;y<height;y++)Array.Clear(pixels,y*stride+active,stride-active);
        using var payload=new MemoryStream(size+24);using var writer=new BinaryWriter(payload);
        writer.Write(843923777u);writer.Write(width);writer.Write(height);writer.Write(depth);writer.Write(stride);writer.Write(size);writer.Write(pixels);
        return payload.ToArray();
    }
    internal static byte[] NativeDib(string path)
    {
        return NativeDib(DeliveryFrame(path));
    }
    /// <summary>
    /// Builds a BITMAPINFOHEADER DIB. Rgb24 is swapped to Bgr24 because DIB pixels are BGR, and
    /// only Gray8 and Bgr24 are accepted.
    /// </summary>
    internal static byte[] NativeDib(BitmapSource frame)
    {
        if(frame.Format==System.Windows.Media.PixelFormats.Rgb24)frame=new FormatConvertedBitmap(frame,System.Windows.Media.PixelFormats.Bgr24,null,0);
        int depth=frame.Format==System.Windows.Media.PixelFormats.Gray8?8:frame.Format==System.Windows.Media.PixelFormats.Bgr24?24:0;
        if(depth==0)throw new NotSupportedException($"Native ne prend pas en charge {frame.Format} sans perte. Original conservé. L'hôte doit négocier Memory pour Gray16, ou exporter le TIFF original.");
        int width=frame.PixelWidth,height=frame.PixelHeight;if(width<1||height<1||width>30000||height>30000)throw new IOException("Dimensions Native hors limite.");
        int stride=checked((width*depth+31)/32*4);int size=checked(stride*height);int length=depth==8?1064:40;
        if(size+length>200L*1024*1024)throw new IOException("Image Native trop volumineuse.");
        var pixels=new byte[size];frame.CopyPixels(pixels,stride,0);
        using var payload=new MemoryStream(size+length);using var writer=new BinaryWriter(payload);
        // Header fields: size 40, width, positive height (bottom-up), one plane, bit count, BI_RGB
        // compression, and image size.
        writer.Write(40);writer.Write(width);writer.Write(height);writer.Write((ushort)1);writer.Write((ushort)depth);writer.Write(0);writer.Write(size);
        writer.Write(0);writer.Write(0);writer.Write(depth==8?256:0);writer.Write(0);
        // An 8-bit image gets a 256-entry grayscale palette stored as B,G,R,0.
        if(depth==8)for(int i=0;i<256;i++){writer.Write((byte)i);writer.Write((byte)i);writer.Write((byte)i);writer.Write((byte)0);}
        // Rows are written last row first to match the bottom-up orientation.
        for(int y=height-1;y>=0;y--)writer.Write(pixels,y*stride,stride);
        return payload.ToArray();
    }
    /// <summary>
    /// Dispose can safely be called twice. Cancelling first stops any pending operation before the
    /// pipe and the token source are disposed.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;_deadline.Cancel();_pipe.Dispose();_deadline.Dispose();}
}
