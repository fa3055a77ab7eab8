/*
 * Runs an end-to-end self-test of the recovery store, legacy session migration, export completion
 * marking, capture presets, the editor's guard on Done, and the localized look of the windows,
 * recording each check in a report list. One synthetic 3×1 grayscale PNG and one default settings
 * file are built first and reused by every later scenario. Each scenario works in its own
 * subfolder of a unique data root, so retention counts in one folder never see batches from
 * another. Windows are created, shown, driven through their real handlers and awaited, then closed
 * before the next scenario. The report, ending in an EXIT marker, is written only after every step
 * has run.
 */
using AutoAdvance.Core; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Text.Json;
namespace AutoAdvance.Desktop;
public partial class MainWindow
{
    sealed partial class PolishTest
    {
        public string reportPath, root, input, oldest, legacyRoot;
        public List<string> report;
        public AutoAdvance.Core.ImageMetadata metadata;
        public MainWindow startup, capture, w;
        public TwainSource exactSource;
        public int captureCalls;
        public AdjustmentWindow failedEditor, editor;
    }

    sealed partial class EditorScope
    {
        public AdjustmentWindow Editor;
    }

    /// <summary>
    /// Steps run strictly in sequence; later scenarios depend on the shared synthetic input, its
    /// metadata and the settings file prepared at the start.
    /// </summary>
    internal static async Task RunPolishRecoveryTests()
    {
        // SessionScenario keeps the state that the wait predicates and helper methods read between
        // steps.
        var test=new SessionScenario();
        // The architecture goes into the report file name, so runs on different process
        // architectures keep separate reports.
        var architecture=RuntimeInformation.ProcessArchitecture.ToString();
        test.reportPath=Path.Combine(Paths.Workspace,"diagnostics","polish-recovery-tests-"+architecture+".txt");
        test.report=[];
        // A fresh GUID in "N" form gives each run an empty root, so folder counts below start from
        // zero.
        test.root=Path.Combine(Paths.Data,"polish-recovery-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(test.root);
        test.input=Path.Combine(test.root,"synthetic.png");
        // A 3×1 Gray8 image with pixels 0, 100 and 255 and a stride of 3 bytes; these exact values
        // are compared later against delivered output.
        BitmapSource image=BitmapSource.Create(3,1,96,96,PixelFormats.Gray8,null,new byte[]{0,100,255},3);
        PngBitmapEncoder encoder=new();encoder.Frames.Add(BitmapFrame.Create(image));using(FileStream stream=File.Create(test.input))encoder.Save(stream);
        test.metadata=Images.Inspect(test.input).Metadata;
        // Default settings are written atomically once and shared by the startup, editing and
        // visual windows.
        var settings=Path.Combine(test.root,"settings.json");CaptureSession.AtomicJson(settings,new BrokerSettings());
        // Counts either side of the 50-batch limit: expected expiry is max(0, count−50), so 0→0,
        // 49→0, 50→0, 51→1 and 55→5.
        int[]counts=[0,49,50,51,55];
        for(int q=0;q<counts.Length;q++){
        int count=counts[q];
        string folder=Path.Combine(test.root,"count-"+count);Directory.CreateDirectory(folder);List<string>batches=[];
        for(int i=0;i<count;i++){batches.Add(await test.CreateExportedSession(folder));}
        // Batches are appended in creation order, so skipping the first count−50 keeps the newest
        // 50 (all of them when count≤50); their hashes are taken before any cleanup so later
        // comparisons can prove they were not touched.
        var survivors=batches.Skip(Math.Max(0,count-50)).Select(HashTree).ToArray();
        var store=new RecoveryRetention(folder);
        // Run(true) is the dry run: it must plan the exact expiry count while every batch
        // directory still exists.
        var dry=store.Run(true);test.Check(dry.Errors==0&&dry.Plan.Expired.Length==Math.Max(0,count-50)&&batches.All(Directory.Exists),$"dry-run {count}: no deletion, precise expiry count");
        // The real run must delete exactly the planned number and leave min(50, count)
        // directories, e.g. 55 batches leave 50.
        var applied=store.Run(false);test.Check(applied.Errors==0&&applied.Deleted==Math.Max(0,count-50)&&Directory.GetDirectories(folder).Length==Math.Min(50,count),$"retain newest50 from {count}");
        test.Check(survivors.All(Unchanged),$"all survivor files byte/hash-identical for {count}");
        // A second real run on the already pruned folder must delete nothing.
        test.Check(store.Run(false).Deleted==0,$"idempotent {count}");
        }
        string protectedRoot=Path.Combine(test.root,"protected");Directory.CreateDirectory(protectedRoot);
        // The session kept open here is the active batch; it counts as protected alongside the ten
        // altered batches below.
        var protectedSession=new CaptureSession(protectedRoot,"SYNTHETIC active");protectedSession.AddFile(test.input,test.metadata,"SYNTHETIC");
        List<string>protectedIds=[protectedSession.Root];
        // Each kind changes one exported batch so that it must no longer be deleted, through its
        // recovery marker, a stray file or a delivery journal.
        string[]cases=["untransferred","legacy","malformed","pinned","foreign","partial","skipped","invalid-id","traversal","prepared"];
        for(int q=0;q<cases.Length;q++){
        string kind=cases[q];
        string batch=await test.CreateExportedSession(protectedRoot);protectedIds.Add(batch);
        string markerPath=Path.Combine(batch,"recovery.json");
        // The original marker is read before any change so the "with" copies below alter only one
        // property each.
        var marker=JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(markerPath));
        if(kind=="legacy")File.Delete(markerPath);
        if(kind=="malformed")File.WriteAllText(markerPath,"{");
        if(kind=="pinned")CaptureSession.AtomicJson(markerPath,marker with{Pinned=true});
        if(kind=="untransferred")CaptureSession.AtomicJson(markerPath,marker with{State="open",Completed=null});
        if(kind=="foreign")File.WriteAllText(Path.Combine(batch,"foreign-export.txt"),"SYNTHETIC foreign");
        if(kind=="invalid-id")CaptureSession.AtomicJson(markerPath,marker with{Id=Guid.NewGuid()});
        // A marker listing a file at a relative path that climbs out of the batch, with a
        // 64-character placeholder hash, must keep the batch from being deleted.
        if(kind=="traversal")CaptureSession.AtomicJson(markerPath,marker with{Files=[new RecoveryFile("../../sentinel",1,new string('A',64))]});
        // Partial, skipped and prepared batches get a delivery journal with nothing delivered;
        // only "skipped" lists a skipped image ID.
        if(kind is"partial" or "skipped" or "prepared")CaptureSession.AtomicJson(Path.Combine(batch,"delivery.json"),new{SchemaVersion=2,Delivery=1,Delivered=Array.Empty<Guid>(),Skipped=kind=="skipped"?new[]{Guid.NewGuid()}:Array.Empty<Guid>(),OutputRevision=1});
        }
        // Hashes of the active batch plus the ten altered ones are taken before the 55 ordinary
        // batches are added.
        var snapshots=protectedIds.Select(HashTree).ToArray();
        for(int i=0;i<55;i++){await test.CreateExportedSession(protectedRoot);}
        // 55 eligible batches against a limit of 50 give 5 deletions, and 1 active plus 10 altered
        // batches give 11 protected.
        var result=new RecoveryRetention(protectedRoot).Run(false);test.Check(result.Deleted==5&&result.Plan.Protected==11,"active, incomplete, legacy, malformed, pinned, foreign, partial/skipped, invalid IDs and traversal protected");
        test.Check(snapshots.All(Unchanged),"protected batch full bytes and hashes unchanged");
        protectedSession.Dispose();
        // Holding the cleanup lock file with FileShare.None makes a concurrent run report Locked
        // instead of pruning.
        using(new FileStream(Path.Combine(protectedRoot,"recovery-cleanup.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None)){test.Check(new RecoveryRetention(protectedRoot).Run(false).Locked,"exclusive store lock refuses concurrent cleanup");}
        string raceRoot=Path.Combine(test.root,"race");
        test.oldest=await test.CreateExportedSession(raceRoot);
        // The oldest batch plus 50 newer ones make 51, so without its lease the oldest would be
        // the one expired.
        for(int i=0;i<50;i++){await test.CreateExportedSession(raceRoot);}
        // While the recovered session holds its lease, cleanup must delete nothing; the export
        // inside the lease also marks the batch as completed.
        using(var raceSource=CaptureSession.Recover(test.oldest)){
            test.Check(new RecoveryRetention(raceRoot).Run(false).Deleted==0&&Directory.Exists(test.oldest),"exclusive recovery session lease wins cleanup race");
            await EditedImages.ExportCurrent(raceSource,Path.Combine(test.root,"exports"));
        }
        var retainedMarker=JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(Path.Combine(test.oldest,"recovery.json")));
        // Setting completion to one day earlier makes the oldest batch an ordinary expiry
        // candidate for the runs below.
        CaptureSession.AtomicJson(Path.Combine(test.oldest,"recovery.json"),retainedMarker with{Completed=DateTimeOffset.UtcNow.AddDays(-1)});
        var protectedFile=Directory.GetFiles(Path.Combine(test.oldest,"images")).Single();
        test.Check((File.GetAttributes(protectedFile)&FileAttributes.ReadOnly)!=0,"owned originals are readonly before expiry");
        // Opening the read-only original with FileShare.Read blocks its deletion, so the run fails
        // partway and must leave the expiring marker on disk.
        using(new FileStream(protectedFile,FileMode.Open,FileAccess.Read,FileShare.Read)){
            var failedRun=new RecoveryRetention(raceRoot).Run(false);test.Check(failedRun.Errors==1&&failedRun.Deleted==0 && File.Exists(Path.Combine(test.oldest,"recovery.expiring.json")),"failed deletion leaves durable owned expiry marker");
            // A batch carrying the expiring marker must refuse recovery rather than reopen with
            // missing files.
            test.CheckThrows(test.RecoverOldest,"half-pruned batch cannot recover");
        }
        // With the file handle released, the retry finishes the marked batch, deleting exactly
        // that one directory.
        test.Check(new RecoveryRetention(raceRoot).Run(false).Deleted==1&&!Directory.Exists(test.oldest),"retry completes only marked expired owned batch");
        // The token is cancelled before Run starts, so no deletion may happen.
        using(var cancel=new CancellationTokenSource()){cancel.Cancel();test.Check(new RecoveryRetention(raceRoot).Run(false,cancel.Token).Deleted==0,"cancelled cleanup performs no deletion");}
        test.report.Add("SKIP link creation: no privilege/system changes or potentially denied link operation attempted; lexical traversal rejection exercised.");
        string startupRoot=Path.Combine(test.root,"startup");
        // 51 batches under the injected root give exactly one deletion for the startup cleanup to
        // perform.
        for(int i=0;i<51;i++){await test.CreateExportedSession(startupRoot);}
        test.startup=new MainWindow(null,() =>Task.FromResult<IReadOnlyList<TwainSource>>([]),settings,startupRoot);
        test.startup.Show();
        await test.WaitUntil(test.StartupRecoveryFinished);
        test.Check(test.startup.RecoveryWork.Result.Deleted==1,"actual MainWindow startup prunes expired eligible batch through injected root");
        // The window's cleanup task is awaited after Close so its files are released before later
        // steps.
        test.startup.Close(); if(test.startup.RecoveryWork!=null)await test.startup.RecoveryWork;
        using(var legacy=new CaptureSession(Path.Combine(test.root,"legacy"),"SYNTHETIC")){
            legacy.AddFile(test.input,test.metadata,"SYNTHETIC");test.legacyRoot=legacy.Root;
        }
        // The manifest bytes are kept so a failed migration can be shown to leave them unchanged.
        string manifest=Path.Combine(test.legacyRoot,"session.json");byte[]before=File.ReadAllBytes(manifest);
        // A shared read handle on the manifest makes the atomic replace fail, and recovery must
        // throw rather than continue with the Original output.
        using(new FileStream(manifest,FileMode.Open,FileAccess.Read,FileShare.Read)){test.CheckThrows(test.RecoverLegacy,"failed atomic legacy policy save rejects recovery instead of sending Original");}
        test.Check(File.ReadAllBytes(manifest).SequenceEqual(before),"failed migration retains old manifest bytes");
        // Without the handle, recovery upgrades the stored output variant to Current both in
        // memory and in the manifest.
        using(var recovered=CaptureSession.RecoverCurrent(test.legacyRoot)){
            test.Check(recovered.OutputVariant=="Current"&&JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(manifest))!.OutputVariant=="Current","mutable legacy Original upgraded in real recovery entry path");
        }
        using(var frozen=new CaptureSession(Path.Combine(test.root,"frozen"),"SYNTHETIC")){
            // A delivery journal naming Original freezes the session, so recovery must keep
            // Original and touch no bytes.
            frozen.AddFile(test.input,test.metadata,"SYNTHETIC");CaptureSession.AtomicJson(Path.Combine(frozen.Root,"delivery.json"),new{OutputVariant="Original",Delivered=Array.Empty<Guid>(),Version=1});
            var frozenRoot=frozen.Root;frozen.Dispose();
            var frozenBefore=HashTree(frozenRoot);
            using(var recovered=CaptureSession.RecoverCurrent(frozenRoot))
                test.Check(recovered.OutputVariant=="Original"&&recovered.Frozen&&Unchanged(frozenBefore),"legacy frozen journal Original remains byte-identical and frozen");
        }
        using(var rejected=new CaptureSession(Path.Combine(test.root,"rejected"),"SYNTHETIC")){
            // A plain file named like the export target makes the export throw IOException.
            rejected.AddFile(test.input,test.metadata,"SYNTHETIC");string notDirectory=Path.Combine(test.root,"not-a-directory");File.WriteAllText(notDirectory,"SYNTHETIC");bool failed=false;
            try{await EditedImages.ExportCurrent(rejected,notDirectory);}catch(IOException){failed=true;}
            test.Check(failed&&JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(Path.Combine(rejected.Root,"recovery.json")))!.State=="open","failed export cannot mark completion");
            // Holding the marker open lets the export succeed while the completion write fails, so
            // the batch stays open and protected.
            using(new FileStream(Path.Combine(rejected.Root,"recovery.json"),FileMode.Open,FileAccess.Read,FileShare.Read)){
                await EditedImages.ExportCurrent(rejected,Path.Combine(test.root,"exports"));
                test.Check(JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(Path.Combine(rejected.Root,"recovery.json")))!.State=="open","marker failure preserves successful export but leaves batch protected");
            }
        }
        using(var empty=new CaptureSession(Path.Combine(test.root,"empty"),"SYNTHETIC")){
            // A session with no images is exported, and its marker must still be open afterwards.
            await EditedImages.ExportCurrent(empty,Path.Combine(test.root,"exports"));
            test.Check(JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(Path.Combine(empty.Root,"recovery.json")))!.State=="open","empty export never successfully completed nonempty batch");
        }
        // The source name keeps leading and trailing spaces so the check below proves the identity
        // is matched verbatim, not trimmed.
        test.exactSource=new TwainSource("  Synthetic Schick Dentsply identity  ","x86","legacy");string presetSettings=Path.Combine(test.root,"preset-settings.json");
        // The preset applies brightness 20 to that exact source; expected output below shifts each
        // pixel by 51, capped at 255.
        CaptureSession.AtomicJson(presetSettings,new BrokerSettings{CapturePresets=[new CapturePreset(test.exactSource,Guid.NewGuid(),[ImageOperation.Create("brightness",20,"manual")])]});
        test.capture=new MainWindow(null,test.ExactSourceEnumeration,presetSettings,Path.Combine(test.root,"preset-sessions"));
        test.capture.Show();await test.WaitUntil(test.CaptureSeesExactSource);
        // Auto capture is turned off and the injected acquire counter reset, so any capture must
        // come from the explicit loop call.
        test.capture.SourceBox.SelectedItem=test.exactSource;test.capture.AutoBox.IsChecked=false;test.captureCalls=0;
        test.capture._acquireOverride=test.SyntheticCapture;
        test.Check(test.captureCalls==0&&test.capture.SourceBox.Items.Contains(test.exactSource)&&test.capture._settings.PresetFor(test.exactSource)!=null,"exact source identity preserved verbatim; no capture without explicit start");
        // One capture must store one image whose history cursor is 1, meaning the preset step was
        // applied once.
        await test.capture.CaptureLoop();test.Check(test.captureCalls==1&&test.capture._session.Images.Count==1&&test.capture._session.History(test.capture._session.Images.Single().Id).Cursor==1,"explicit injected capture saves manufacturer-source preset once");
        test.capture._testExport=Path.Combine(test.root,"preset-done");
        // Clicking Done through a routed Click event runs the real export handler into the test
        // folder.
        Directory.CreateDirectory(test.capture._testExport);test.capture.ExportButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await test.WaitUntil(test.CaptureIdle);string deliveredPath=Directory.GetFiles(test.capture._testExport,"*.tiff",SearchOption.AllDirectories).Single();
        // Three bytes at a stride of 3 read the single row of the delivered TIFF: 0, 100, 255 plus
        // 51 give 51, 151 and 255 (capped).
        byte[]delivered=new byte[3];BrokerConnection.DeliveryFrame(deliveredPath).CopyPixels(delivered,3,0);
        test.Check(delivered.SequenceEqual(new byte[]{51,151,255}),"new capture preset automatically exported through actual Done without any output choice");
        test.capture.Close(); if(test.capture.RecoveryWork!=null)await test.capture.RecoveryWork;
        test.w=new MainWindow(null,() =>Task.FromResult<IReadOnlyList<TwainSource>>([]),settings,Path.Combine(test.root,"output"));
        test.w.Show();test.w.AddImage(test.input,"SYNTHETIC",null);PoolImage image0=test.w._session.Images.Single();
        // With no edits, Done must deliver the input pixels unchanged.
        await test.CheckProductionDone(new byte[]{0,100,255},"untouched");
        test.w._session.CommitEdits(image0.Id,[ImageOperation.Create("brightness",20,"manual")],false);
        await test.CheckProductionDone(new byte[]{51,151,255},"saved edit");
        // The editor opened here will fail to save; it is the only entry in the window's editor
        // table.
        test.w._selected=image0.Id;test.w.OpenEditor();test.failedEditor=test.w._editors.Values.Single();
        await test.WaitUntil(test.FailedEditorIdle);
        test.failedEditor.Sliders[0].Value=-10;
        await test.WaitUntil(test.FailedEditorIdleAgain);
        // A shared read handle on session.json makes Commit fail, and Done must stay disabled
        // while the unsaved editor remains.
        using(new FileStream(Path.Combine(test.w._session.Root,"session.json"),FileMode.Open,FileAccess.Read,FileShare.Read)){
            bool saved=await test.failedEditor.Commit();test.Check(!saved&&!test.w.ExportButton.IsEnabled,"failed Save leaves editing guard active");
        }
        // Cancelling the failed editor must leave the earlier saved brightness edit as the output.
        test.failedEditor.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await test.CheckProductionDone(new byte[]{51,151,255},"failed Save then Cancel");
        test.w._selected=image0.Id;test.w.Render();test.w.OpenEditor();test.editor=test.w._editors.Values.Single();
        await test.WaitUntil(test.EditorIdle);
        // Turning on the Original comparison is a transient view; Done must stay blocked while the
        // editor is open.
        test.editor.OriginalPreview.IsChecked=true;
        await test.WaitUntil(test.EditorIdleAfterEdit);test.Check(!test.w.ExportButton.IsEnabled,"transient comparison in writable editor blocks Done");
        test.editor.Sliders[0].Value=-20;
        // The slider draft and the comparison are discarded by Cancel, so output still carries the
        // saved edit.
        test.editor.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await test.CheckProductionDone(new byte[]{51,151,255},"discarded draft and transient Original");
        test.w.OpenEditor();test.editor=test.w._editors.Values.Single();
        await test.WaitUntil(test.EditorIdleAfterReopen);
        // Reset then Save stores an empty edit list, so Done returns the raw input bytes.
        test.editor.ResetButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await test.WaitUntil(test.EditorIdleAfterReset);
        test.editor.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await test.WaitUntil(test.EditorHidden);
        await test.CheckProductionDone(new byte[]{0,100,255},"Revert and Save");
        // A legacy mutable Original flag must not make Done output Original.
        test.w._session.SetOutputVariant("Original");test.w._session.CommitEdits(image0.Id,[ImageOperation.Create("brightness",20,"manual")],false);
        await test.CheckProductionDone(new byte[]{51,151,255},"legacy mutable Original flag at Done");
        // The demo handler is called directly with the window as sender; it must queue five images
        // without touching the session or starting a capture.
        test.w.GenerateClick(test.w,new RoutedEventArgs());
        test.Check(test.w._sequence.Count==5&&Equals(test.w.SourceBox.SelectedItem,Simulation)&&!test.w._busy&&test.w._worker.Active==null&&test.w._session.Images.Count==1,"demo generation queues five synthetic images, selects simulation, never starts capture");
        // Reflection confirms no instance field named OutputBox exists, alongside the named
        // control lookup.
        test.Check(test.w.FindName("OutputOptionsButton")==null&&typeof(MainWindow).GetField("OutputBox",BindingFlags.NonPublic|BindingFlags.Instance)==null,"output public controls and handlers removed");test.w.Close();
        // Three languages by three themes by two sizes give 18 window pairs, each checked for
        // tooltips, undo routing and About text.
        string[]languages=["fr","en","es"];for(int q=0;q<languages.Length;q++){
        string language=languages[q];string[]themes=["light","dark","system"];
        for(int r=0;r<themes.Length;r++){
        string theme=themes[r];(int,int)[]sizes=[(1000,650),(1280,800)];
        for(int s=0;s<sizes.Length;s++){
        var size=sizes[s];
        var scope=new EditorProbe();
        L.Apply(language);Theme.Apply(theme);
        var visual=new MainWindow(null,() =>Task.FromResult<IReadOnlyList<TwainSource>>([]),settings,Path.Combine(test.root,"visuals"))
            {Width=size.Item1,Height=size.Item2};visual.Show();visual.AddImage(test.input,"SYNTHETIC",null);
        visual._selected=visual._session.Images.Single().Id;visual.Render();await visual.RefreshEditedThumbnails();
        test.Check(visual.PreferencesButton.Header.Equals(L.T("Preferences"))&&!visual.ToolsMenu.Items.OfType<MenuItem>().Any(m=>Equals(m.Header,L.T("DeveloperTools"))||Equals(m.Header,L.T("MoveSwap"))),"localized preferences; developer and Move menus removed");
        // Moving the single image from slot 0 to slot 1 gives the main Undo and Redo buttons an
        // organization step to route.
        var placed=visual._session.Images.Single();visual._session.MoveOrSwap(visual._session.Id,placed.Id,visual._session.OrganizationSlot(0),visual._session.OrganizationSlot(1));visual.Render();
        visual.UndoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));test.Check(visual._session.Images.Single().Slot==0&&visual.RedoButton.IsEnabled,"main vector Undo routes organization");
        visual.RedoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));test.Check(visual._session.Images.Single().Slot==1&&visual.UndoButton.IsEnabled,"main vector Redo routes organization");
        visual.OpenEditor();
        scope.ed=visual._editors.Values.Single();scope.ed.Width=size.Item1;scope.ed.Height=size.Item2;
        await test.WaitUntil(scope.Idle);
        // Eight icon buttons are each checked enabled and disabled, so every window pair runs 16
        // tooltip checks.
        var iconButtons=new Button[]{visual.UndoButton,visual.RedoButton,scope.ed.UndoButton,scope.ed.RedoButton,scope.ed.ResetButton,scope.ed.Viewport.FitButton,scope.ed.Viewport.Plus,scope.ed.Viewport.Minus};
        for(int a=0;a<iconButtons.Length;a++){var button=iconButtons[a];
            bool[]states=[true,false];for(int b=0;b<states.Length;b++){var enabled=states[b];
            button.IsEnabled=enabled;var popup=button.ToolTip as ToolTip;
            test.Check(popup!=null&&popup.PlacementTarget==button&&popup.Content is string text&&!String.IsNullOrWhiteSpace(text)&&AutomationProperties.GetName(button)==text,"icon tooltip has nonempty localized accessible content and explicit owner");
            // A short delay lets the popup open before layout so its text block has a real size.
            popup!.IsOpen=true;await Task.Delay(8);popup.UpdateLayout();
            var visible=VisualDescendants(popup).OfType<TextBlock>().Single(t=>!String.IsNullOrWhiteSpace(t.Text));
            var background=((SolidColorBrush)popup.Background!).Color;var foreground=((SolidColorBrush)visible.Foreground).Color;
            double backgroundLuminance=RelativeLuminance(background);double foregroundLuminance=RelativeLuminance(foreground);
            // Contrast uses the standard ratio (lighter+0.05)/(darker+0.05); white on black gives
            // 1.05/0.05 = 21, and at least 4.5 passes.
            test.Check(visible.ActualWidth>0&&visible.ActualHeight>0&&(Math.Max(backgroundLuminance,foregroundLuminance)+.05)/(Math.Min(backgroundLuminance,foregroundLuminance)+.05)>=4.5,"actual rendered popup text/background contrast >=4.5 in "+language+"/"+theme+"/"+enabled);
            // Only the enabled main Undo tooltip at width 1000 is saved, giving one image per
            // language and theme, nine in all.
            if(button==visual.UndoButton&&enabled&&size.Item1==1000){RenderTargetBitmap bitmap=new((int)Math.Ceiling(popup.ActualWidth),(int)Math.Ceiling(popup.ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(popup);PngBitmapEncoder png=new();png.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(Path.Combine(Paths.Workspace,"diagnostics",$"polish-tooltip-{language}-{theme}.png"));png.Save(stream);}
            popup.IsOpen=false;
            }}
        // Every element that has a tooltip must be a button whose tooltip is a ToolTip object.
        test.Check(VisualDescendants(visual).Concat(VisualDescendants(scope.ed)).OfType<FrameworkElement>().Where(e=>e.ToolTip!=null).All(e=>e is Button b && b.ToolTip is ToolTip),"no image/card/text/menu/combo/numeric/status tooltips");
        test.Check(visual.MouthCanvas.Children.OfType<Button>().All(b=>b.ToolTip==null)&&scope.ed.PresetButton.ToolTip==null&&scope.ed.OriginalPreview.ToolTip==null&&visual.ExportButton.ToolTip==null,"ordinary textual and image controls have null tooltip");
        Screenshot(visual,$"polish-main-{language}-{theme}-{size.Item1}.png");Screenshot(scope.ed,$"polish-editor-{language}-{theme}-{size.Item1}.png");
        // Cancel is forced enabled before the click so the editor always closes before the next
        // combination.
        scope.ed.CancelButton.IsEnabled=true;scope.ed.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var about=new AboutWindow{Owner=visual};about.Show();
        test.Check(VisualDescendants(about).OfType<TextBlock>().Any(t=>t.Text==L.T("AboutSummary"))&&!VisualDescendants(about).OfType<TextBlock>().Any(t=>t.Text.Contains("http")),"actual minimal local About text without website");
        about.Close();visual.Close();}}}
        // Every localized string in every language is searched case-insensitively for the listed
        // manufacturer names.
        test.Check(!L.Resources.Values.SelectMany(v=>v.Values).Any(v=>System.Text.RegularExpressions.Regex.IsMatch(v,"Romexis|Schick|Dentsply",System.Text.RegularExpressions.RegexOptions.IgnoreCase)),"effective static localized UI contains no target brands");
        // The EXIT marker is added last, so a report that lacks it did not run to the end.
        test.report.Add("EXIT=0");File.WriteAllLines(test.reportPath,test.report);
    }
}
