using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
namespace AutoAdvance.Core;
/// <summary>
/// One capture batch: a folder under the sessions root holding session.json, read-only copies of the originals in
/// images/, session.lock held exclusively while the batch is open, and recovery.json. Every change is written
/// before it is adopted, so a failed write leaves both the file and the in-memory pool as they were.
/// </summary>
public sealed class CaptureSession:IDisposable{
 public static JsonSerializerOptions JsonOptions{get;}=new(){WriteIndented=true};
 const int Schema=4;const string Owner="AutoAdvance";
 // Root-level names that are batch metadata; recovery.json lists every other file with its size and hash.
 static readonly string[] Metadata=["session.json","session.lock","recovery.json","recovery.expiring.json","delivery.json","delivery-error.json","events.log"];
 sealed record Change(Guid Image,IReadOnlyList<PoolImage> Before,int BeforeNext,IReadOnlyList<PoolImage> After,int AfterNext,ImageHistory? Removed);
 readonly FileStream _lock;readonly object _gate=new();readonly List<Change> _undo=[],_redo=[];
 SessionManifest _m;bool _busy,_disposed;volatile bool _prepared;int _preparing;
 public string Root{get;}
 public Guid Id=>_m.SessionId;
 /// <summary>The array is replaced, never changed, on each write, so enumerating it while editing is safe.</summary>
 public IReadOnlyList<PoolImage> Images=>_m.Images;
 public int NextSlot=>_m.NextSlot;
 public string OutputVariant=>_m.OutputVariant;
 public DentalTemplate? TemplateSnapshot=>_m.TemplateSnapshot?.Snapshot();
 /// <summary>A free template or a template-less batch has no positions to fill, so it is never full.</summary>
 public bool IsTemplateFull=>_m.TemplateSnapshot is{Free:false}t&&t.Slots.All(s=>_m.Images.Any(i=>i.Slot==s.Order));
 /// <summary>Read live: delivery.json may be written by the journal or by hand while the batch is open.</summary>
 public bool Frozen=>_prepared||File.Exists(Path.Combine(Root,"delivery.json"));
 public bool OrganizationAllowed=>!_disposed&&!_busy&&_preparing==0&&!Frozen;
 public bool CanUndo=>_undo.Count>0;
 public bool CanRedo=>_redo.Count>0;
 public int UndoCount=>_undo.Count;
 public CaptureSession(string sessionsRoot,DentalTemplate template):this(sessionsRoot,template.Id,template.Snapshot()){}
 public CaptureSession(string sessionsRoot,string label):this(sessionsRoot,label,null){}
 CaptureSession(string sessionsRoot,string template,DentalTemplate? snapshot){var id=Guid.NewGuid();Directory.CreateDirectory(sessionsRoot);
  Root=Path.Combine(Path.GetFullPath(sessionsRoot),$"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{id:N}");Directory.CreateDirectory(Root);
  // The lock and the open marker come before anything else, so retention running in the same root never takes a
  // half-made batch for an expired one.
  _lock=new(Path.Combine(Root,"session.lock"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);
  try{_m=new(id,DateTimeOffset.UtcNow,template,Array.Empty<PoolImage>(),Schema,NextSlot:0,Sequence:0,SeenEvents:Array.Empty<string>(),TemplateSnapshot:snapshot,ImageHistories:Array.Empty<ImageHistory>());AtomicJson(MarkerPath,Marker("open",null,"","",[],false));Save(_m);}
  catch{_lock.Dispose();throw;}}
 CaptureSession(string root,FileStream held,SessionManifest manifest){Root=root;_lock=held;_m=manifest;}
 /// <summary>
 /// Writes to a temporary file beside the target and then replaces the target, so a failure at any point leaves
 /// the previous bytes in place. A target held open by another handle, or one that is not a file, fails the write.
 /// </summary>
 public static void AtomicJson<T>(string path,T value){var bytes=JsonSerializer.SerializeToUtf8Bytes(value,JsonOptions);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
  catch{if(File.Exists(temp))File.Delete(temp);throw;}}
 public static string SafeFile(string root,string relativePath){var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));var file=Path.GetFullPath(Path.Combine(full,relativePath));
  if(!file.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.Ordinal))throw new InvalidDataException("Chemin hors du dossier autorisé.");return file;}
 /// <summary>
 /// The exclusive lock is the batch lease: a second open, or a batch that retention holds, fails with IOException;
 /// a batch retention has begun to expire is refused even once its lock is free.
 /// </summary>
 public static CaptureSession Recover(string sessionRoot){var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionRoot));
  var held=new FileStream(Path.Combine(root,"session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  try{if(File.Exists(Path.Combine(root,"recovery.expiring.json")))throw new InvalidOperationException("Lot en cours d'expiration; récupération refusée.");
   var m=JsonSerializer.Deserialize<SessionManifest>(File.ReadAllBytes(Path.Combine(root,"session.json")),JsonOptions)??throw new InvalidDataException("Manifeste de session vide.");
   return new(root,held,Checked(root,m));}
  catch{held.Dispose();throw;}}
 /// <summary>
 /// Old batches saved Original as their output; an open one is moved to Current before use, and a batch that
 /// cannot save that choice is not opened. A frozen batch keeps the output it was delivered with, untouched.
 /// </summary>
 public static CaptureSession RecoverCurrent(string sessionRoot){var s=Recover(sessionRoot);try{if(!s.Frozen)s.UseCurrentOutput();return s;}catch{s.Dispose();throw;}}
 /// <summary>
 /// Every image, slot id and recipe must agree with itself; a manifest edited by hand fails closed instead of
 /// being repaired. Manifests before schema 4 carry no recipes: their images start neutral, and nothing is
 /// rewritten until the batch changes.
 /// </summary>
 static SessionManifest Checked(string root,SessionManifest m){
  if(m.SchemaVersion is<1 or>Schema||m.SessionId==Guid.Empty||m.Template==null||m.Images==null||m.NextSlot<0||m.OutputVariant is not("Original"or"Current"))throw new InvalidDataException("Manifeste de session invalide.");
  var template=m.TemplateSnapshot?.Snapshot();
  var images=m.Images.Select(i=>i==null||i.Id==Guid.Empty||i.Slot<0||i.Metadata==null||i.Sha256 is not{Length:64}||!i.Sha256.All(Uri.IsHexDigit)||(i.SlotId!=null&&i.SlotId!=Slot(template,i.Slot).SlotId)?throw new InvalidDataException("Image de session invalide : identité, empreinte ou position."):i with{SlotId=Slot(template,i.Slot).SlotId}).ToArray();
  foreach(var i in images)SafeFile(root,i.FileName);
  if(images.DistinctBy(i=>i.Id).Count()!=images.Length||images.DistinctBy(i=>i.Slot).Count()!=images.Length)throw new InvalidDataException("Image ou position en double.");
  var stored=m.ImageHistories??[];
  if(stored.Any(h=>h==null||images.All(i=>i.Id!=h.ImageId))||stored.DistinctBy(h=>h.ImageId).Count()!=stored.Count)throw new InvalidDataException("Historique d'une image inconnue ou en double.");
  var histories=images.Select(i=>stored.FirstOrDefault(h=>h.ImageId==i.Id)??new ImageHistory(i.Id,i.Sha256,[],0)).ToArray();
  foreach(var(h,i)in histories.Zip(images))h.Validate(i.Id,i.Sha256);
  return m with{SchemaVersion=Schema,Images=images,TemplateSnapshot=template,ImageHistories=histories,SeenEvents=(m.SeenEvents??[]).Union(images.Where(i=>i.EventId!=null).Select(i=>i.EventId!)).ToArray(),Sequence=Math.Max(m.Sequence,images.Length==0?0:images.Max(i=>i.Sequence))};}
 public SessionManifest Manifest(){var m=_m;return m with{Images=m.Images.ToArray(),SeenEvents=m.SeenEvents!.ToArray(),TemplateSnapshot=m.TemplateSnapshot?.Snapshot(),ImageHistories=m.ImageHistories!.Select(h=>h.Snapshot()).ToArray()};}
 public ImageHistory History(Guid imageId)=>Stored(imageId).Snapshot();
 /// <summary>
 /// A repeated event returns the image it first created, without a second copy or preset. Once that image is
 /// deleted its key stays spent, so a late replay cannot bring it back, even after recovery.
 /// </summary>
 public PoolImage AddFile(string path,ImageMetadata metadata,string origin,string? eventKey=null,Func<string,ImageMetadata>? inspect=null,CapturePreset? preset=null,TwainSource? source=null){
  Writable(true);var m=_m;
  if(eventKey!=null){if(m.Images.FirstOrDefault(i=>i.EventId==eventKey) is{}known)return known;if(m.SeenEvents!.Contains(eventKey))throw new InvalidDataException("Événement déjà traité puis supprimé; image non réintroduite.");}
  if(preset!=null&&preset.Source!=source)throw new InvalidDataException("Le préréglage ne correspond pas à la source acquise.");
  var steps=preset?.AppliedSteps()??[];var id=Guid.NewGuid();var name="images/"+id.ToString("N")+Path.GetExtension(path);var file=SafeFile(Root,name);
  Directory.CreateDirectory(Path.GetDirectoryName(file)!);File.Copy(path,file,false);File.SetAttributes(file,FileAttributes.ReadOnly);
  // The stored copy is inspected again, so the pool never records metadata of bytes other than the ones it holds.
  if(inspect!=null&&inspect(file)!=metadata)throw new InvalidDataException("La copie stockée diffère de l'image inspectée.");
  int slot=m.Images.Any(i=>i.Slot==m.NextSlot)?Following(m.TemplateSnapshot,m.Images,m.NextSlot):m.NextSlot;
  var image=new PoolImage(id,m.Sequence+1,slot,name,origin,DateTimeOffset.UtcNow,Hash(file),metadata,eventKey,Slot(m.TemplateSnapshot,slot).SlotId,Path.GetFileName(path));
  var history=new ImageHistory(id,image.Sha256,steps,steps.Length,1,preset?.ParameterLayerStart,preset?.Version);history.Validate(id,image.Sha256);
  PoolImage[] images=[..m.Images,image];
  Save(m with{Images=images,NextSlot=Following(m.TemplateSnapshot,images,slot),Sequence=image.Sequence,SeenEvents=eventKey==null?m.SeenEvents:[..m.SeenEvents!,eventKey],ImageHistories=[..m.ImageHistories!,history]});
  // Undo entries hold whole placements; a new image would be lost or doubled by them, so they are dropped.
  _undo.Clear();_redo.Clear();return image;}
 /// <summary>The file stays in images/; only the reference goes, and Undo brings back the same image and recipe.</summary>
 public void Delete(Guid imageId,bool retake){Writable();var m=_m;var image=Find(imageId);Do(new(imageId,m.Images,m.NextSlot,m.Images.Where(i=>i.Id!=imageId).ToArray(),retake?image.Slot:m.NextSlot,Stored(imageId)));}
 public void Target(int slot){Writable();if(!Reachable(slot)||_m.Images.Any(i=>i.Slot==slot))throw new InvalidDataException("Position cible hors du lot ou déjà occupée.");if(slot!=_m.NextSlot)Save(_m with{NextSlot=slot});}
 public OrganizationTarget OrganizationSlot(int slot)=>Slot(_m.TemplateSnapshot,slot);
 /// <summary>The source must still be where the caller saw it, so a stale or foreign drop changes nothing.</summary>
 public void MoveOrSwap(Guid sessionId,Guid imageId,OrganizationTarget from,OrganizationTarget to){Writable();var m=_m;var image=Find(imageId);
  if(sessionId!=Id||image.Slot!=from.Slot||image.SlotId!=from.SlotId||from!=OrganizationSlot(from.Slot)||to!=OrganizationSlot(to.Slot)||!Reachable(to.Slot))throw new InvalidOperationException("Placement périmé ou d'un autre lot.");
  if(from.Slot==to.Slot)return;
  var images=m.Images.Select(i=>i.Id==imageId?i with{Slot=to.Slot,SlotId=to.SlotId}:i.Slot==to.Slot?i with{Slot=from.Slot,SlotId=from.SlotId}:i).ToArray();
  Do(new(imageId,m.Images,m.NextSlot,images,images.Any(i=>i.Slot==m.NextSlot)?Following(m.TemplateSnapshot,images,m.NextSlot):m.NextSlot,null));}
 /// <summary>Only organisation is undone; recipes and cursors stay where the editor left them.</summary>
 public Guid Undo(){Writable();if(_undo.Count==0)throw new InvalidOperationException("Rien à annuler.");var c=_undo[^1];Apply(c,true);_undo.RemoveAt(_undo.Count-1);_redo.Add(c);return c.Image;}
 public Guid Redo(){Writable();if(_redo.Count==0)throw new InvalidOperationException("Rien à rétablir.");var c=_redo[^1];Apply(c,false);_redo.RemoveAt(_redo.Count-1);_undo.Add(c);return c.Image;}
 /// <summary>Committing below the cursor would drop the redo steps, so the caller must ask for a branch.</summary>
 public void CommitEdits(Guid id,ImageOperation[] steps,bool branch=false){Writable();var image=Find(id);var h=Stored(id);
  if(h.Cursor<h.Steps.Length&&!branch)throw new InvalidOperationException("Des étapes suivantes existent; confirmez la nouvelle branche.");
  ImageOperation[] all=[..h.Steps.Take(h.Cursor),..steps];var next=h with{Steps=all,Cursor=all.Length,ParameterLayerStart=null};next.Validate(id,image.Sha256);
  // The parameter layer survives only while the steps after it still read as one set of settings.
  if(h.ParameterLayerStart is int start&&start<=h.Cursor&&EnhancementSettings.TryExtract(all.Skip(start),out _))next=next with{ParameterLayerStart=start};
  Replace(image,next,true);}
 public void SelectHistory(Guid id,int cursor){Writable();var image=Find(id);var h=Stored(id);if(cursor<0||cursor>h.Steps.Length)throw new InvalidDataException("Position d'historique invalide.");if(cursor!=h.Cursor)Replace(image,h with{Cursor=cursor},false);}
 /// <summary>The snapshot replaces the whole recipe; the capture preset version stays as provenance.</summary>
 public void SetEnhancement(Guid id,EnhancementSnapshot snapshot){Writable();var image=Find(id);Replace(image,snapshot.ToHistory(id,image.Sha256) with{CapturePresetVersion=Stored(id).CapturePresetVersion},true);}
 public void SetTemplate(DentalTemplate template){Writable();if(_m.Images.Count>0)throw new InvalidOperationException("Le gabarit ne change plus une fois des images reçues.");Save(_m with{Template=template.Id,TemplateSnapshot=template.Snapshot(),NextSlot=0});_undo.Clear();_redo.Clear();}
 /// <summary>Captures still add images while busy; only organisation and edits wait.</summary>
 public void SetOrganizationBusy(bool busy)=>_busy=busy;
 public void SetOutputVariant(string variant){Writable();if(variant is not("Original"or"Current"))throw new InvalidDataException("Variante de sortie inconnue.");if(variant!=_m.OutputVariant)Save(_m with{OutputVariant=variant});}
 public void UseCurrentOutput(){if(_m.OutputVariant!="Current")SetOutputVariant("Current");}
 /// <summary>Edits and captures are refused until every guard handed out here is disposed.</summary>
 public IDisposable PrepareOutput(){Interlocked.Increment(ref _preparing);return new Preparation(this);}
 sealed class Preparation(CaptureSession session):IDisposable{int _done;public void Dispose(){if(Interlocked.Exchange(ref _done,1)==0)Interlocked.Decrement(ref session._preparing);}}
 /// <summary>Once the ready journal is durable the batch stays frozen for this instance, whatever becomes of the file.</summary>
 public void DeliveryPrepared()=>_prepared=true;
 /// <summary>
 /// The lease is a monitor rather than a file lock, because the action replaces delivery.json itself. It is
 /// re-entrant, so VerifyHostCompletion may run inside it, and Dispose waits for a running action.
 /// </summary>
 public bool TryWithDeliveryLease(Action action){lock(_gate){if(_disposed)return false;action();return true;}}
 public void VerifyHostCompletion()=>Close("host");
 public void VerifyExportCompletion()=>Close("export");
 /// <summary>
 /// An open marker is left as it is, so a locked recovery.json cannot fail the operation. A frozen batch is not
 /// reopened, since nothing could complete it again.
 /// </summary>
 public void BeginRecoveryOperation(){lock(_gate){if(Frozen)return;var old=ReadMarker();if(old?.State=="open")return;AtomicJson(MarkerPath,Marker("open",null,"","",[],old?.Pinned??false));}}
 public string Export(string parentFolder){var m=Manifest();var dest=Path.Combine(Path.GetFullPath(parentFolder),"AutoAdvance-export-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dest);var copied=new List<PoolImage>();
  foreach(var image in m.Images.OrderBy(i=>i.Slot)){var name=$"{image.Slot+1:D3}-{image.Id:N}{Path.GetExtension(image.FileName)}";var target=SafeFile(dest,name);File.Copy(SafeFile(Root,image.FileName),target,false);
   // Each copy is hashed from disk, so the export proves it holds the captured bytes.
   if(Hash(target)!=image.Sha256)throw new IOException("Copie exportée différente de l'original.");copied.Add(image with{FileName=name});}
  AtomicJson(Path.Combine(dest,"manifest.json"),m with{Images=copied});return dest;}
 public void Dispose(){lock(_gate){if(_disposed)return;_disposed=true;_lock.Dispose();}}
 string MarkerPath=>Path.Combine(Root,"recovery.json");
 RecoveryMarker Marker(string state,DateTimeOffset? completed,string manifestHash,string method,RecoveryFile[] files,bool pinned)=>new(1,Owner,Id,state,completed,manifestHash,method,files,pinned);
 RecoveryMarker? ReadMarker(){try{return JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllBytes(MarkerPath),JsonOptions);}catch(Exception e)when(e is IOException or UnauthorizedAccessException or JsonException){return null;}}
 /// <summary>
 /// Closing records every owned file with its size and hash, so retention can tell the batch from one that
 /// gained or lost files. An empty batch, a changed original or a failed write leaves the marker open, which
 /// keeps the batch protected; the caller's delivery or export has already succeeded.
 /// </summary>
 void Close(string method){lock(_gate){var m=_m;if(_disposed||m.Images.Count==0)return;
  try{var old=ReadMarker();if(old?.State=="closed")return;
   var files=Directory.EnumerateFiles(Root,"*",SearchOption.AllDirectories).Select(f=>Path.GetRelativePath(Root,f).Replace('\\','/')).Where(p=>!Metadata.Contains(p)).Order(StringComparer.Ordinal).Select(p=>new RecoveryFile(p,new FileInfo(SafeFile(Root,p)).Length,Hash(SafeFile(Root,p)))).ToArray();
   var byPath=files.ToDictionary(f=>f.Path);
   if(m.Images.Any(i=>!byPath.TryGetValue(i.FileName.Replace('\\','/'),out var f)||f.Hash!=i.Sha256))return;
   AtomicJson(MarkerPath,Marker("closed",DateTimeOffset.UtcNow,Hash(Path.Combine(Root,"session.json")),method,files,old?.Pinned??false));}
  catch(Exception e)when(e is IOException or UnauthorizedAccessException){}}}
 void Writable(bool capture=false){ObjectDisposedException.ThrowIf(_disposed,this);if(Frozen)throw new InvalidOperationException("Lot figé par une livraison; modification refusée.");if(_preparing>0)throw new InvalidOperationException("Sortie en préparation; modification refusée.");if(_busy&&!capture)throw new InvalidOperationException("Capture en cours; modification refusée.");}
 void Save(SessionManifest next){AtomicJson(Path.Combine(Root,"session.json"),next);_m=next;}
 PoolImage Find(Guid id)=>_m.Images.FirstOrDefault(i=>i.Id==id)??throw new InvalidOperationException("Image absente du lot.");
 ImageHistory Stored(Guid id)=>_m.ImageHistories!.FirstOrDefault(h=>h.ImageId==id)??throw new InvalidOperationException("Image absente du lot.");
 void Replace(PoolImage image,ImageHistory next,bool verify){next.Validate(image.Id,image.Sha256);if(verify)Verify(image);var m=_m;Save(m with{ImageHistories=m.ImageHistories!.Select(h=>h.ImageId==image.Id?next:h).ToArray()});}
 /// <summary>A recipe is saved only against the bytes it was captured with.</summary>
 void Verify(PoolImage image){if(Hash(SafeFile(Root,image.FileName))!=image.Sha256)throw new InvalidDataException("Original modifié; recette refusée.");}
 void Do(Change c){Apply(c,false);_undo.Add(c);_redo.Clear();}
 /// <summary>Undo and Redo put back the whole placement recorded with the command, so they replay it exactly.</summary>
 void Apply(Change c,bool back){var m=_m;var kept=m.ImageHistories!.Where(h=>h.ImageId!=c.Removed?.ImageId);Save(m with{Images=back?c.Before:c.After,NextSlot=back?c.BeforeNext:c.AfterNext,ImageHistories=back&&c.Removed!=null?[..kept,c.Removed]:kept.ToArray()});}
 bool Reachable(int slot)=>slot>=0&&slot<Math.Max(Fixed(_m.TemplateSnapshot),Math.Max(_m.NextSlot,_m.Images.Count==0?0:_m.Images.Max(i=>i.Slot))+1);
 static int Fixed(DentalTemplate? t)=>t is{Free:false}?t.Slots.Length:0;
 /// <summary>
 /// Capture continues after the slot just filled, wraps round to any empty template position, and only then
 /// goes past the template, to the lowest free position.
 /// </summary>
 static int Following(DentalTemplate? t,IReadOnlyList<PoolImage> images,int from){var used=images.Select(i=>i.Slot).ToHashSet();int n=Fixed(t);foreach(var s in Enumerable.Range(from+1,Math.Max(0,n-from-1)).Concat(Enumerable.Range(0,n)))if(!used.Contains(s))return s;while(used.Contains(n))n++;return n;}
 /// <summary>
 /// Template positions are found by Order, not array index. Overflow ids hold a colon, which template ids never
 /// do, so an overflow position can never take a fixed position's id.
 /// </summary>
 static OrganizationTarget Slot(DentalTemplate? t,int slot){if(slot<0)throw new InvalidDataException("Position négative.");var s=t is{Free:false}?t.Slots.FirstOrDefault(x=>x.Order==slot):null;
  return s==null?new(slot,"slot:"+slot.ToString(CultureInfo.InvariantCulture),"overflow"):new(slot,s.Id,string.Create(CultureInfo.InvariantCulture,$"{s.X},{s.Y},{s.Width},{s.Height}"));}
 internal static string Hash(string file){using var stream=File.OpenRead(file);return Convert.ToHexString(SHA256.HashData(stream));}
}
