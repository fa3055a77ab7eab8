using System.Text.Json;
namespace AutoAdvance.Core;
/// <summary>
/// A one-value state file, written as {"State":…}; a delivery.json of this shape proves no
/// complete delivery, so the batch stays frozen and protected.
/// </summary>
public sealed record StateFile<T>(T State);
/// <summary>
/// Keeps the newest 50 batches whose recovery.json proves them closed and owned and deletes the
/// others; a batch that cannot be proven so is protected and does not count toward the 50.
/// </summary>
public sealed class RecoveryRetention(string sessionsRoot){
 const int Keep=50;
 string Root{get;}=Path.GetFullPath(sessionsRoot);
 // Root-level files a session writes besides the owned files its marker lists; any other file in
 // a batch is foreign and protects it.
 static readonly string[] Metadata=["session.json","recovery.json","session.lock","events.log","delivery.json","delivery-error.json"];
 public RecoveryResult Run(bool dryRun,CancellationToken cancel=default){
  FileStream cleanupLock;
  // One run at a time: a run that finds the lock file held reports Locked and touches nothing.
  try{cleanupLock=new FileStream(Path.Combine(Root,"recovery-cleanup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){return new(new(0,0,0,[]),0,0,true);}
  using(cleanupLock){
   var batches=Directory.GetDirectories(Root);var found=batches.Select(d=>(Dir:d,Batch:Assess(d))).Where(b=>b.Batch!=null).Select(b=>(b.Dir,Batch:b.Batch!.Value)).ToArray();
   // Batches left marked by a failed run are finished first; the rest expire from the oldest
   // completion on.
   var expired=found.Where(b=>b.Batch.Resumed).Concat(found.Where(b=>!b.Batch.Resumed).OrderByDescending(b=>b.Batch.Marker.Completed).Skip(Keep)).ToArray();
   var plan=new RecoveryPlan(batches.Length,batches.Length-found.Length,expired.Sum(b=>b.Batch.Bytes),expired.Select(b=>b.Batch.Marker.Id).ToArray());
   int deleted=0,errors=0;
   if(!dryRun)foreach(var(dir,batch)in expired){if(cancel.IsCancellationRequested)break;try{if(Expire(dir,batch.Marker,batch.Resumed))deleted++;}catch(Exception){errors++;}}
   return new(plan,deleted,errors);
  }
 }
 /// <summary>
 /// The batch's marker, size and whether it is already marked expiring; null when it is protected.
 /// </summary>
 static (RecoveryMarker Marker,long Bytes,bool Resumed)? Assess(string dir){try{
  var files=Directory.GetFiles(dir,"*",SearchOption.AllDirectories);long bytes=files.Sum(f=>new FileInfo(f).Length);
  // The expiring marker was written only after this batch was proven owned, so it alone lets a
  // later run finish what a failed deletion left.
  var expiring=Path.Combine(dir,"recovery.expiring.json");if(File.Exists(expiring))return(Read(expiring),bytes,true);
  // A held session.lock means a session has the batch open; a missing one means none does.
  try{new FileStream(Path.Combine(dir,"session.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None).Dispose();}catch(FileNotFoundException){}
  var marker=Read(Path.Combine(dir,"recovery.json"));var manifest=JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(Path.Combine(dir,"session.json")))!;
  // Moves, deletes and editor saves after a recovery rewrite session.json without reopening the marker, so a manifest
  // that no longer has the hash recorded at the close protects the batch.
  if(marker.State!="closed"||marker.Completed==null||marker.Pinned||marker.Id!=manifest.SessionId||marker.ManifestHash!=CaptureSession.Hash(Path.Combine(dir,"session.json"))||!Delivered(dir))return null;
  // SafeFile rejects a listed path that leaves the batch; a listed file must still have its size.
  var listed=marker.Files.Select(f=>{var path=Path.GetFullPath(CaptureSession.SafeFile(dir,f.Path));return f.Hash.Length==64&&new FileInfo(path).Length==f.Bytes?path:throw new InvalidDataException("Fichier de récupération modifié.");}).ToHashSet();
  return files.All(f=>listed.Contains(Path.GetFullPath(f))||Metadata.Contains(Path.GetRelativePath(dir,f)))?(marker,bytes,false):null;
 }catch(Exception){return null;}}
 static RecoveryMarker Read(string path)=>JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(path))??throw new InvalidDataException("Marqueur vide.");
 /// <summary>
 /// No delivery.json, or a journal with every image acknowledged and none skipped; a partial,
 /// skipped or only prepared delivery keeps the batch.
 /// </summary>
 static bool Delivered(string dir){var path=Path.Combine(dir,"delivery.json");if(!File.Exists(path))return true;using var d=JsonDocument.Parse(File.ReadAllText(path));return d.RootElement.GetProperty("pending").GetInt32()==0&&d.RootElement.GetProperty("skipped").GetArrayLength()==0;}
 /// <summary>
 /// The expiring marker is written while session.lock is held, so a session opened later finds it
 /// and refuses; a batch whose lock is held now is left alone. The marker goes last, so a failed
 /// deletion leaves the batch marked for the next run.
 /// </summary>
 static bool Expire(string dir,RecoveryMarker marker,bool resumed){
  var expiring=Path.Combine(dir,"recovery.expiring.json");
  if(!resumed){FileStream lease;try{lease=new FileStream(Path.Combine(dir,"session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){return false;}using(lease)CaptureSession.AtomicJson(expiring,marker);}
  var files=Directory.GetFiles(dir,"*",SearchOption.AllDirectories).Where(f=>f!=expiring).ToArray();
  foreach(var f in files)File.SetAttributes(f,FileAttributes.Normal);
  // Each file is opened exclusively to delete it, so one another handle still holds fails on every
  // platform (a plain unlink succeeds under an open handle on Unix).
  foreach(var f in files)new FileStream(f,FileMode.Open,FileAccess.Read,FileShare.None,1,FileOptions.DeleteOnClose).Dispose();
  File.Delete(expiring);Directory.Delete(dir,true);return true;
 }
}
