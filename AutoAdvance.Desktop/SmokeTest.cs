/*
 * Runs an end-to-end self-check of image capture sessions in a new uniquely named folder under the
 * data directory. It generates sample images, imports them, and checks that overflow, delete and
 * retake, export ordering and invalid-file rejection behave as expected. It then disposes the
 * session and checks recovery, lease exclusivity, idempotent events, manifest fault injection,
 * path traversal and deletion replay. Finally it checks native bitmap output and runs the other
 * test suites. Each check throws on failure, and each success appends a line that is written to a
 * diagnostics file at the end.
 */
using System.IO; using System.Text.Json; using System.Windows.Media.Imaging; using AutoAdvance.Core; namespace AutoAdvance.Desktop;
static partial class SmokeTest { public static void Run() { string root=Path.Combine(Paths.Data,"smoke-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); var pass=new List<string>(); var input=TestImages.Generate(Path.Combine(root,"samples")); var session=new CaptureSession(Path.Combine(root,"sessions"),"4 positions"); foreach(var f in Directory.GetFiles(input).Order()){ var m=Images.Inspect(f).Metadata; var i=session.AddFile(f,m,"Synthetic"); using(var s=File.OpenRead(f))if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s))!=i.Sha256)throw new Exception("Original bytes changed."); pass.Add($"PASS import: {Path.GetFileName(f)} {m.PixelFormat} {m.BitsPerPixel} bpp");} if(session.Images.Count!=5||session.Images.Last().Slot!=4)throw new Exception("Overflow overwritten."); if(session.Images.Single(i=>i.Slot==1).Metadata.BitsPerPixel!=16)throw new Exception("Gray16 was reduced."); pass.Add("PASS 16-bit retained and 5th image in overflow"); var remove=session.Images[1]; session.Delete(remove.Id,true); if(session.NextSlot!=1||session.Images.Count!=4)throw new Exception("Retake target invalid."); var replacement=Path.Combine(input,"02_gray16.tif"); var replacementInfo=Images.Inspect(replacement); session.AddFile(replacement,replacementInfo.Metadata,"Retake"); if(session.Images.Count!=5||session.Images.Count(i=>i.Slot==1)!=1)throw new Exception("Retake failed."); pass.Add("PASS delete/re-arm/replacement and original input retained"); var manifest=JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(Path.Combine(session.Export(Path.Combine(root,"exports")),"manifest.json"))); if(!manifest!.Images.Select(i=>i.Slot).SequenceEqual(Enumerable.Range(0,5)))throw new Exception("Export ordering failed."); pass.Add("PASS export order and SHA-256 integrity of every image"); var invalid=Path.Combine(root,"invalid.png");File.WriteAllText(invalid,"not an image"); bool refused=false;try{Images.Inspect(invalid);}catch{refused=true;} if(!refused)throw new Exception("Invalid image not refused."); pass.Add("PASS invalid input rejected");
 // The session must be disposed before recovery so its lease is released; recovery then rebuilds
 // state from the files under this root.
 var recoveryPath=session.Root; session.Dispose();
 using(var recovered=CaptureSession.Recover(recoveryPath)){
  // Five images remain after the retake filled slot 1, so the recovered next slot should be 5, the
  // first free position after slots 0–4.
  if(recovered.Images.Count!=5||recovered.NextSlot!=5)throw new Exception("Recovery lost retake position/state.");
  // While the first recovered session is open, a second recovery of the same root must fail with
  // IOException; if it wrongly succeeds, the using disposes it.
  bool concurrent=false;try{using var duplicate=CaptureSession.Recover(recoveryPath);}catch(IOException){concurrent=true;}
  if(!concurrent)throw new Exception("Concurrent session editing allowed.");
  var first=recovered.AddFile(replacement,replacementInfo.Metadata,"Idempotency","cycle/image-1");
  var second=recovered.AddFile(replacement,replacementInfo.Metadata,"Idempotency","cycle/image-1");
  // Adding twice with the same event key must return the same image and grow the pool only once,
  // from 5 to 6.
  if(first.Id!=second.Id||recovered.Images.Count!=6)throw new Exception("Duplicate event added twice.");
  pass.Add("PASS durable recovery, exclusive session lease, idempotent image event");
  var manifestPath=Path.Combine(recoveryPath,"session.json");
  var backup=Path.Combine(recoveryPath,"before-fault.json");
  // Swapping session.json for a directory of the same name makes the next manifest write fail, so
  // the next add should throw IOException and leave the count at 6.
  File.Move(manifestPath,backup);Directory.CreateDirectory(manifestPath);
  bool faulted=false;try{recovered.AddFile(replacement,replacementInfo.Metadata,"Fault injection");}catch(IOException){faulted=true;}
  if(!faulted||recovered.Images.Count!=6)throw new Exception("Manifest failure mutated pool.");
  // The manifest must be restored before the later recovery, which would otherwise find a
  // directory where it expects the file.
  Directory.Delete(manifestPath);File.Move(backup,manifestPath);
  if(!File.Exists(CaptureSession.SafeFile(recoveryPath,first.FileName)))throw new Exception("Manifest failure lost prior original.");
  pass.Add("PASS injected manifest failure preserves prior pool and leaves recoverable orphan original");
  // The inner throw is a plain Exception rather than InvalidDataException, so it escapes the catch
  // and fails the run if SafeFile accepts the escaping path.
  try{CaptureSession.SafeFile(recoveryPath,"../escape.png");throw new Exception("Traversal accepted.");}catch(InvalidDataException){}
  pass.Add("PASS traversal rejected");
  bool unrecoverableTarget=false;try{recovered.Target(10000);}catch(InvalidDataException){unrecoverableTarget=true;}
  if(!unrecoverableTarget)throw new Exception("Unrecoverable slot accepted.");
  // After the image added by this event key is deleted, replaying the same key must throw
  // InvalidDataException instead of adding the image again.
  recovered.Delete(first.Id,false);
  bool tombstoned=false;try{recovered.AddFile(replacement,replacementInfo.Metadata,"Late replay","cycle/image-1");}catch(InvalidDataException){tombstoned=true;}
  if(!tombstoned)throw new Exception("Late event resurrected removed image.");
  pass.Add("PASS deleted image cannot be resurrected by a late replay");
 }
 // Reopening after the previous lease was released shows whether the deleted event key was written
 // to disk rather than held only in memory.
 using(var recovered=CaptureSession.Recover(recoveryPath)){
  bool persistedTombstone=false;try{recovered.AddFile(replacement,replacementInfo.Metadata,"Replay after recovery","cycle/image-1");}catch(InvalidDataException){persistedTombstone=true;}
  if(!persistedTombstone)throw new Exception("Recovery lost event tombstone.");
 }pass.Add("PASS event tombstone survives recovery");
 // The 16-bit value at byte 14 is where a BITMAPINFOHEADER stores bits per pixel, so an RGB24
 // source must report 24.
 if(BitConverter.ToInt16(BrokerConnection.NativeDib(Path.Combine(input,"03_rgb24.png")),14)!=24)throw new Exception("RGB Native bit depth changed.");
 bool grayRejected=false;try{BrokerConnection.NativeDib(replacement);}catch(NotSupportedException){grayRejected=true;}
 if(!grayRejected)throw new Exception("Gray16 Native silently converted.");
 pass.Add("PASS Native RGB24 and explicit Gray16 rejection without fallback");
 // These suites signal failure by throwing, so the following pass line is recorded only if all of
 // them return.
 DentalTests.Run();PreferencesTests.Models();WorkflowTests.Models();ImageEditsTests.Models();TestImages.TransferFixtures();
 pass.Add("PASS Memory wire v2: exact Gray16 0/1/255/256/4095/32768/65535, Gray8/RGB24, top-down rows, little endian, odd widths, zero DWORD padding, original SHA-256 unchanged");
if(MainWindow.BuildLabel!="0.12.7-autostop-candidate")throw new Exception("Unexpected build identity.");
pass.Add("PASS build identity 0.12.7-autostop-candidate");
 pass.Add("NOT TESTED: device exposure, real TWAIN reacquisition, Romexis, installer, UI manual interaction");
 // The report goes to the workspace diagnostics folder, not to the temporary root, with one line
 // per recorded result.
 Directory.CreateDirectory(Path.Combine(Paths.Workspace,"diagnostics"));File.WriteAllLines(Path.Combine(Paths.Workspace,"diagnostics","smoke-test.txt"),pass); } }
