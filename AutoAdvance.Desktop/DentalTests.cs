/*
 * Self-checks the dental template rules, template storage, capture sessions with recovery and
 * export, and scanner source selection, using a fresh scratch folder under Paths.Data for each
 * run. Run executes its checks in a fixed order, and later steps reuse earlier state: the
 * duplicated template, the session folder and the settings file. Each check adds a PASS line to a
 * shared report, or throws at the first failure. The report file is written only after every check
 * has passed. SelectionTests receives the local Check as a delegate, so it fails and reports the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;
static class DentalTests
{
    internal static void Run()
    {
        // The "N" Guid format gives 32 hex digits with no hyphens, so each run gets its own folder
        // and never meets files from earlier runs.
        string root=Path.Combine(Paths.Data,"dental-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        List<string> report=[];
        DentalTemplate[] templates=DentalTemplates.All();
        foreach(DentalTemplate t in templates)t.Validate();
        // The checks depend on the order from All(): index 0 must be the bitewing template and
        // index 1 the full-mouth one.
        DentalTemplate bitewings=templates[0],fullMouth=templates[1];
        // Of the 18 views, 7 are upper and 7 are lower, which leaves 4 whose ids start with
        // neither prefix.
        bool geometry=fullMouth.Slots.Length==18&&fullMouth.Slots.Count(s=>s.Id.StartsWith("upper"))==7&&fullMouth.Slots.Count(s=>s.Id.StartsWith("lower"))==7;
        Check(geometry,"18 views = 7 upper + 4 BW + 7 lower");
        // The tens digit of an FDI number is its quadrant. For example, 16/10 is 1, which is
        // upper, and 46/10 is 4, which is lower.
        Check(bitewings.Slots.All(s=>s.Teeth.Any(t=>t/10 is 1 or 2)&&s.Teeth.Any(t=>t/10 is 3 or 4)),"Every BW covers both upper and lower FDI regions");
        // A slot whose teeth all lie in quadrants 1 or 4 must sit left of X=500, and one whose
        // teeth all lie in 2 or 3 must sit right of it. A slot that mixes quadrants passes either
        // way.
        Check(fullMouth.Slots.All(s=>s.Teeth.All(t=>t/10==1||t/10==4)?s.X<500:!s.Teeth.All(t=>t/10==2||t/10==3)||s.X>500),"FDI right quadrants screen left, left quadrants screen right");
        Check(fullMouth.Slots.Where(s=>s.Id.StartsWith("upper")).All(s=>s.Y<190)&&fullMouth.Slots.Where(s=>s.Id.StartsWith("lower")).All(s=>s.Y>=400),"Upper above lower");
        // Order 0 is shot first but is drawn to the right of Order 1.
        Check(bitewings.Slots.Single(s=>s.Order==0).X>bitewings.Slots.Single(s=>s.Order==1).X,"Acquisition order differs from anatomical display order");
        // The valid set covers the ends of the permanent ranges x1–x8 and the deciduous ranges
        // x1–x5. The invalid set includes 19, 56 and 91, which fall just outside those ranges.
        Check(new[]{11,18,21,28,31,38,41,48,51,55,61,65,71,75,81,85}.All(DentalTemplate.ValidTooth)&&new[]{0,10,19,20,29,39,49,50,56,66,76,86,91}.All(t=>!DentalTemplate.ValidTooth(t)),"Permanent/deciduous FDI limits");
        TemplateStore store=new TemplateStore(Path.Combine(root,"templates"));
        DentalTemplate copy=bitewings.Duplicate("Personnalisé");
        DentalTemplate sample=store.Load(Path.Combine(Paths.Workspace,"docs","templates","example-bitewings.json"));
        Check(sample.Slots.Length==4,"Shipped example JSON validates and loads");
        string saved=store.Save(copy);
        Check(store.Load(saved).Id==copy.Id&&copy.Id!=bitewings.Id,"Duplicate/new stable ID and save/reload");
        // Each `with` expression makes a modified copy, so copy stays valid for the session tests
        // below.
        ExpectFailure(()=>(copy with{Id="../escape"}).Validate(),"Traversal ID rejected");
        ExpectFailure(()=>(copy with{Slots=Array.Empty<DentalSlot>()}).Validate(),"Empty fixed template rejected");
        ExpectFailure(()=>(copy with{SchemaVersion=99}).Validate(),"Unknown schema rejected");
        // Each bad variant replaces only slot 0 and breaks one rule: a NaN X, a negative Y, a
        // width over 1000, tooth 19, order 40, or an Id that repeats slot 1's.
        foreach(DentalSlot bad in new[]{copy.Slots[0] with{X=double.NaN},copy.Slots[0] with{Y=-1},copy.Slots[0] with{Width=1001},copy.Slots[0] with{Teeth=[19]},copy.Slots[0] with{Order=40},copy.Slots[0] with{Id=copy.Slots[1].Id}})ExpectFailure(()=>(copy with{Slots=copy.Slots.Select((s,i)=>i==0?bad:s).ToArray()}).Validate(),"Invalid geometry/FDI/order/duplicate slot rejected");
        // Only an InvalidDataException or a JsonException counts as the expected failure. Any
        // other exception escapes and stops Run.
        File.WriteAllText(Path.Combine(root,"tampered.json"),"{\"Id\":\"../bad\",\"Slots\":null}");ExpectFailure(()=>store.Load(Path.Combine(root,"tampered.json")),"Tampered JSON rejected");
        string image=Path.Combine(TestImages.Generate(Path.Combine(root,"input")),"01_gray8.png");
        ImageMetadata meta=Images.Inspect(image).Metadata;
        string sessionRoot;
        // Target(2) picks the slot with Order 2, and the check matches it by Id rather than by
        // array position. The session is disposed when the using block ends, before Recover
        // reopens its folder.
        using(CaptureSession s=new(Path.Combine(root,"sessions"),copy)){sessionRoot=s.Root;s.Target(2);PoolImage accepted=s.AddFile(image,meta,"Synthetic");Check(accepted.SlotId==copy.Slots.Single(x=>x.Order==2).Id,"Arbitrary empty target uses stable slot, not screen index");
        // After the delete, the retake lands in the same slot, and the deleted image's file must
        // still exist on disk.
        s.Delete(accepted.Id,true);PoolImage second=s.AddFile(image,meta,"Synthetic");Check(second.SlotId==accepted.SlotId&&File.Exists(CaptureSession.SafeFile(s.Root,accepted.FileName)),"Retake same stable slot; removed original retained");
        // The count is 1 retake plus 32 extras, giving 33 images. So the deleted image is not
        // counted, and no two images share a SlotId.
        for(int i=0;i<32;i++)s.AddFile(image,meta,"Synthetic");Check(s.Images.Count==33&&s.Images.Select(i=>i.SlotId).Distinct().Count()==33,"30+ overflow slots never overwrite/relabel fixed slots");
        bool blocked=false;try{s.SetTemplate(fullMouth);}catch(InvalidOperationException){blocked=true;}Check(blocked,"Template change with images blocked");
        // The test expects tooth 14 at slot 0 from the start. Editing copy after the session was
        // created must not reach the session's snapshot.
        copy.Slots[0].Teeth[0]=11;Check(s.TemplateSnapshot.Slots[0].Teeth[0]==14,"Snapshot decoupled from editor array mutation");
        s.TemplateSnapshot.Slots[0].Teeth[0]=12;Check(s.TemplateSnapshot.Slots[0].Teeth[0]==14,"Snapshot getters cannot mutate live lot");}
        // Recovery must rebuild both the snapshot and all 33 images from the session folder alone.
        using(CaptureSession r=CaptureSession.Recover(sessionRoot)){Check(r.TemplateSnapshot.Slots[0].Teeth[0]==14&&r.Images.Count==33,"Snapshot and stable IDs survive recovery");r.Export(Path.Combine(root,"export"));}
        SessionManifest manifest=System.Text.Json.JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(Path.Combine(sessionRoot,"session.json")))!;
        // The first image's SlotId is changed to one the template does not have, and the manifest
        // is rewritten through AtomicJson.
        CaptureSession.AtomicJson(Path.Combine(sessionRoot,"session.json"),manifest with{Images=manifest.Images.Select((i,n)=>n==0?i with{SlotId="tampered"}:i).ToArray()});
        ExpectFailure(()=>{using(CaptureSession.Recover(sessionRoot)){}},"Tampered session slot ID rejected");
        SelectionTests(root,Check);
        // This line runs only if every Check passed, because Check throws at the first failure.
        File.WriteAllLines(Path.Combine(Paths.Workspace,"diagnostics","workflow-unit-tests.txt"),report);

        // A failure throws a plain Exception whose message is the name of the check.
        void Check(bool value,string name){if(!value)throw new Exception(name);report.Add("PASS "+name);}
        void ExpectFailure(Action action,string name){bool failed=false;try{action();}catch(InvalidDataException){failed=true;}catch(System.Text.Json.JsonException){failed=true;}Check(failed,name);}
    }
    /// <summary>
    /// Discover takes a factory for the enumeration task. Holding a TaskCompletionSource open lets
    /// the test choose, start a newer discovery, or close while an older one is still pending.
    /// </summary>
    static void SelectionTests(string root,Action<bool,string> check)
    {
        string settings=Path.Combine(root,"settings.json");
        TwainSource verified=new("  Synthetic source  ","x64","modern");
        SourceSelection selection=new(new(),s=>CaptureSession.AtomicJson(settings,s));
        // Of the three sources, only the synthetic x64 one is left in Available, and nothing is
        // selected automatically.
        selection.Discover(()=>Task.FromResult<IReadOnlyList<TwainSource>>([verified,new("AutoAdvance Shim","x86","legacy"),new("Orthophos","x86","legacy")])).GetAwaiter().GetResult();
        check(selection.Available.Count==1&&!selection.Verified,"Enumeration filters recursion/exclusions, never auto-selects device");
        // Choose(null) switches to simulation, and this must not overwrite the real choice that
        // was already saved.
        selection.Choose(verified);selection.Choose(null);
        BrokerSettings saved=BrokerSettings.Load(settings);
        check(saved.PreferredSource==verified.Name&&saved.WorkerArchitecture=="x64"&&saved.Dsm=="modern","Automatic real selection persistence includes exact whitespace/architecture/DSM; simulation does not overwrite");
        // The reopened selection starts from saved settings. It shows the saved source at once but
        // treats it as unverified until a discovery finds it.
        SourceSelection reopened=new(saved,s=>CaptureSession.AtomicJson(settings,s));
        check(reopened.Selected==verified&&!reopened.Verified,"Saved selection immediately visible, cache not availability");
        reopened.Discover(()=>Task.FromResult<IReadOnlyList<TwainSource>>([])).GetAwaiter().GetResult();
        check(reopened.Selected==verified && !reopened.Verified,"Missing source kept without substitution");
        reopened.Discover(()=>Task.FromException<IReadOnlyList<TwainSource>>(new IOException("Injected discovery failure"))).GetAwaiter().GetResult();
        check(reopened.Selected==verified && !reopened.Verified && reopened.Error!=null,"Discovery failure retains saved identity");
        reopened.Discover(()=>Task.FromResult<IReadOnlyList<TwainSource>>([verified])).GetAwaiter().GetResult();
        check(reopened.Verified,"Matching exact source verified after deliberate retry");
        TwainSource other=new("Other synthetic source","x64","modern");
        reopened.Discover(()=>Task.FromResult<IReadOnlyList<TwainSource>>([verified,other])).GetAwaiter().GetResult();
        TaskCompletionSource<IReadOnlyList<TwainSource>> realPending=new();
        Task realDiscovery=reopened.Discover(()=>realPending.Task);
        // A choice made while a discovery is pending must win over that discovery's result.
        reopened.Choose(other);
        realPending.SetResult([verified,other]);realDiscovery.GetAwaiter().GetResult();
        check(reopened.Selected==other&&BrokerSettings.Load(settings).PreferredSource==other.Name,"Deliberate real choice during pending enumeration wins and persists");
        TaskCompletionSource<IReadOnlyList<TwainSource>> stale=new();
        Task oldDiscovery=reopened.Discover(()=>stale.Task);
        // A newer discovery finishes first, so the older one completing later must be ignored.
        reopened.Discover(()=>Task.FromResult<IReadOnlyList<TwainSource>>([other])).GetAwaiter().GetResult();
        stale.SetResult([verified]);oldDiscovery.GetAwaiter().GetResult();
        check(reopened.Available.SequenceEqual([other])&&reopened.Verified,"Stale discovery completion cannot replace newer results");
        TaskCompletionSource<IReadOnlyList<TwainSource>> pending=new();
        Task racing=reopened.Discover(()=>pending.Task);
        reopened.Choose(null);pending.SetResult([verified]);racing.GetAwaiter().GetResult();
        check(reopened.Simulation&&reopened.Selected==null,"User simulation choice during enumeration wins race");
        // Close while a discovery is pending must leave no discovery running and no selection once
        // the result arrives.
        pending=new();Task closing=reopened.Discover(()=>pending.Task);reopened.Close();pending.SetResult([verified]);closing.GetAwaiter().GetResult();
        check(!reopened.Discovering&&reopened.Selected==null,"Closure invalidates pending discovery completion");
        // A legacy settings file holds only PreferredSource, and its padding must be kept exactly.
        File.WriteAllText(settings,"{\"PreferredSource\":\" Legacy  \"}");
        check(BrokerSettings.Load(settings).PreferredSource==" Legacy  ","Legacy settings compatibility preserves identity whitespace");
    }
}
