/*
 * Defines dental X-ray capture templates as slots on a fixed 1000 × 590 canvas, each slot tying a
 * labelled rectangle to a list of FDI tooth numbers. Validate enforces every structural rule, and
 * Snapshot and Duplicate validate before copying. TemplateStore loads, saves and lists user
 * templates as JSON files under one root folder and keeps them apart from the built-in ids.
 * DentalTemplates builds the five built-in layouts in code.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace AutoAdvance.Core;
public sealed record DentalSlot(string Id,int Order,double X,double Y,double Width,double Height,string Label,int[] Teeth,string Orientation="none");
public sealed record DentalTemplate(string Id,string Name,DentalSlot[] Slots,bool Free=false,int SchemaVersion=1){
 public const double CanvasWidth=1000,CanvasHeight=590;
 /// <summary>
 /// Ids are 1–64 characters and must start with a letter or digit, so a generated "custom-" plus 32
 /// hex characters (39 in all) passes.
 /// </summary>
 public static bool ValidId(string id)=>id!=null&&Regex.IsMatch(id,"^[a-zA-Z0-9][a-zA-Z0-9_-]{0,63}$");
 /// <summary>
 /// FDI numbering: quadrants 1–4 allow teeth 1–8 and quadrants 5–8 allow 1–5, so 48 and 85 pass
 /// while 49, 86 and 90 fail.
 /// </summary>
 public static bool ValidTooth(int tooth)=>(tooth/10 is>=1 and<=4&&tooth%10 is>=1 and<=8)||(tooth/10 is>=5 and<=8&&tooth%10 is>=1 and<=5);
 /// <summary>
 /// A free template must have no slots and any other template must have at least one.
 /// </summary>
 public void Validate(){ if(SchemaVersion!=1||!ValidId(Id)||string.IsNullOrWhiteSpace(Name)||Name.Length>100||Slots==null||Slots.Length>64||(!Free&&Slots.Length==0)||(Free&&Slots.Length!=0)) throw new InvalidDataException("Gabarit invalide : version, identifiant, nom ou nombre de positions.");
  // Orders must be a permutation of 0..n-1, so orders {2,0,1} pass while {0,2} or {0,0} fail.
  if(Slots.Any(s=>s==null)||Slots.Select(s=>s.Id).Distinct(StringComparer.Ordinal).Count()!=Slots.Length||!Slots.Select(s=>s.Order).Order().SequenceEqual(Enumerable.Range(0,Slots.Length))) throw new InvalidDataException("Identifiants uniques et ordre continu à partir de zéro requis.");
  // Each rectangle must be at least 60 × 60 and lie fully inside the canvas; for example X=760
  // with Width=220 ends at 980, which fits within 1000.
  foreach(var s in Slots){ if(!ValidId(s.Id)||string.IsNullOrWhiteSpace(s.Label)||s.Label.Length>100||s.Teeth==null||s.Teeth.Length>32||s.Teeth.Any(t=>!ValidTooth(t))||s.Teeth.Distinct().Count()!=s.Teeth.Length||!new[]{s.X,s.Y,s.Width,s.Height}.All(double.IsFinite)||s.X<0||s.Y<0||s.Width<60||s.Height<60||s.X+s.Width>CanvasWidth||s.Y+s.Height>CanvasHeight||s.Orientation is not("none"or"portrait"or"landscape")) throw new InvalidDataException("Position invalide : géométrie, dents FDI, libellé ou orientation.");}}
 /// <summary>
 /// Rebuilds the slot array and each Teeth array, so later changes to the copy's arrays do not
 /// reach this template's arrays.
 /// </summary>
 public DentalTemplate Snapshot(){Validate();return this with{Slots=Slots.Select(s=>s with{Teeth=s.Teeth.ToArray()}).ToArray()};}
 public DentalTemplate Duplicate(string name)=>Snapshot() with{Id="custom-"+Guid.NewGuid().ToString("N"),Name=name};
 public override string ToString()=>Name;
}
/// <summary>Persistance sûre des gabarits utilisateur, séparés des intégrés en lecture seule.</summary>
public sealed class TemplateStore(string root){
 public string Root{get;}=Path.GetFullPath(root);
 /// <summary>
 /// Rejects files over 256 KiB before reading them, and validates after deserializing because JSON
 /// can carry any values.
 /// </summary>
 public DentalTemplate Load(string file){if(new FileInfo(file).Length>262144)throw new InvalidDataException("JSON de gabarit trop volumineux.");var t=JsonSerializer.Deserialize<DentalTemplate>(File.ReadAllText(file))??throw new InvalidDataException("Gabarit vide.");t.Validate();return t;}
 /// <summary>
 /// Built-in ids are refused, so editing one requires Duplicate first to get a "custom-" id.
 /// </summary>
 public string Save(DentalTemplate template){template.Validate();if(DentalTemplates.IsBuiltIn(template.Id))throw new InvalidOperationException("Dupliquez un gabarit intégré avant modification.");Directory.CreateDirectory(Root);var path=CaptureSession.SafeFile(Root,template.Id+".json");CaptureSession.AtomicJson(path,template);return path;}
 /// <summary>
 /// The list is produced lazily. A file that fails to load is reported through the optional
 /// callback and skipped, and files carrying a built-in id are dropped.
 /// </summary>
 public IEnumerable<DentalTemplate> List(Action<string>? error=null){if(!Directory.Exists(Root))yield break;foreach(var f in Directory.GetFiles(Root,"*.json")){DentalTemplate? t=null;try{t=Load(CaptureSession.SafeFile(Root,Path.GetFileName(f)));}catch(Exception e){error?.Invoke(Path.GetFileName(f)+": "+e.Message);}if(t!=null&&!DentalTemplates.IsBuiltIn(t.Id))yield return t;}}
}
public static class DentalTemplates{
 public static bool IsBuiltIn(string id)=>id is "builtin-bw4"or"builtin-fmx18"or"builtin-free"or"builtin-bw2"or"builtin-bw4-vertical";
 /// <summary>Five built-in templates in operator order.</summary>
 public static DentalTemplate[] All()=>[Bitewings(),FullMouth(),new("builtin-free","Capture libre",[],true),TwoBitewings(),VerticalBitewings()];
 public static DentalTemplate TwoBitewings()=>new("builtin-bw2","2 bitewings",[new("bw-r",0,260,190,220,190,"BW droite",[14,15,16,17,18,44,45,46,47,48],"landscape"),new("bw-l",1,520,190,220,190,"BW gauche",[24,25,26,27,28,34,35,36,37,38],"landscape")]);
 /// <summary>
 /// Reuses the four bitewing slots but makes them portrait 134 × 230 and moves them by Order. Order
 /// 1 goes to X=130, order 0 to 332, order 2 to 534 and order 3 to 736.
 /// </summary>
 public static DentalTemplate VerticalBitewings()=>new("builtin-bw4-vertical","4 bitewings verticaux",Bitewings().Slots.Select(s=>s with{X=s.Order switch{0=>332,1=>130,2=>534,_=>736},Y=180,Width=134,Height=230,Orientation="portrait"}).ToArray());
 public static DentalTemplate Bitewings()=>new("builtin-bw4","4 bitewings",[
  new("bw-r-premolar",0,260,190,220,190,"BW prémolaires D",[14,15,44,45],"landscape"),
  new("bw-r-molar",1,20,190,220,190,"BW molaires D",[16,17,18,46,47,48],"landscape"),
  new("bw-l-premolar",2,520,190,220,190,"BW prémolaires G",[24,25,34,35],"landscape"),
  new("bw-l-molar",3,760,190,220,190,"BW molaires G",[26,27,28,36,37,38],"landscape")]);
 /// <summary>
 /// Builds 18 slots in three rows: upper orders 0–6, bitewings 7–10 at Y=205, and lower slots
 /// numbered 11+(6-i), so the leftmost lower slot (i=0) gets order 17 and the rightmost gets 11.
 /// </summary>
 public static DentalTemplate FullMouth(){var s=new List<DentalSlot>();string[] regions={"Molaires D","Prémolaires D","Canine D","Incisives","Canine G","Prémolaires G","Molaires G"};int[][] up={new[]{16,17,18},new[]{14,15},new[]{13},new[]{12,11,21,22},new[]{23},new[]{24,25},new[]{26,27,28}};int[][] low={new[]{46,47,48},new[]{44,45},new[]{43},new[]{42,41,31,32},new[]{33},new[]{34,35},new[]{36,37,38}};for(int i=0;i<7;i++)s.Add(new("upper-"+i,i,10+i*141,15,134,170,"Sup. "+regions[i],up[i],"portrait"));foreach(var b in Bitewings().Slots)s.Add(b with{Order=7+b.Order,Y=205,Height=170});for(int i=0;i<7;i++)s.Add(new("lower-"+i,11+(6-i),10+i*141,400,134,170,"Inf. "+regions[i],low[i],"portrait"));return new("builtin-fmx18","18 vues · bouche complète",s.ToArray());}
}
