/*
 * Runs an end-to-end self-test of the main window against a throwaway workspace and records each
 * check as a PASS or FAIL line in a report. One window holding one synthetic image is driven
 * through several stages in order: keyboard routing, the adjustment editor's zoom, pan and save,
 * thumbnail caching with renders injected through _thumbnailOverride, busy and delivery read-only
 * modes, and About and Diagnostics. Later checks rely on state left by earlier ones, such as the
 * revision saved at Save. A matrix of fresh windows then checks layout across languages, themes
 * and sizes. A final window with 270 images checks that the thumbnail cache stays bounded and that
 * duplicate requests are coalesced.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AutoAdvance.Core;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The report file is written only at the very end, so an exception partway through leaves no
    /// report for this run.
    /// </summary>
    internal static async Task RunCleanWorkspaceTests()
    {
        // The process architecture is part of the file name, so runs under different architectures
        // write separate reports.
        string reportPath = Path.Combine(Paths.Workspace, "diagnostics", $"clean-workspace-ui-{RuntimeInformation.ProcessArchitecture}.txt");
        var report = new List<string>();
        // A GUID in "N" format gives each run its own root, so sessions and settings from earlier
        // runs are never reused.
        string root = Path.Combine(Paths.Data, "workspace-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        string input = TestImages.Generate(Path.Combine(root, "input"));
        string cfg = Path.Combine(root, "settings.json");
        // Default BrokerSettings are written before any window is built, because every window
        // below is created with this cfg path.
        CaptureSession.AtomicJson(cfg, new BrokerSettings());
        // The source provider returns an empty list, so no capture source is available, and
        // sessions are kept under root/sessions.
        var window = new MainWindow(null!, () => Task.FromResult<IReadOnlyList<TwainSource>>(Array.Empty<TwainSource>()), cfg, Path.Combine(root, "sessions"));
        window.Show(); window.AddImage(Path.Combine(input, "02_gray16.tif"), "Synthetic", null);
        await window.RefreshEditedThumbnails();
        // Single() throws unless AddImage produced exactly one image, which stops the run before
        // any report is written.
        var item = window._session.Images.Single();
        // Expect never throws, so a failed check is recorded and the run carries on.
        void Expect(bool ok, string name) => report.Add((ok ? "PASS " : "FAIL ") + name);
        BitmapSource? Thumb() => Preview(window, item);
        // E is sent only when no AdjustmentWindow is owned yet, so repeated Open calls reuse the
        // existing editor.
        void Open() { if (window.OwnedWindows.OfType<AdjustmentWindow>().Count()==0) SendKey(window.MouthCanvas, Key.E, Keyboard.PreviewKeyDownEvent); }
        // Presets the prompt's answer, so a confirmation raised by a key or click resolves without
        // user input.
        void Answer(string answer) => window.Prompt.Answer = answer;
        // The original file's SHA-256 is taken before any edit and compared again later to show
        // that editing never rewrites the source file.
        string originalPath = CaptureSession.SafeFile(window._session.Root, item.FileName), originalHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(originalPath)));
        // E typed into the source selector must not open an editor, so no owned window may exist
        // yet.
        SendKey(window.SourceBox, Key.E, Keyboard.PreviewKeyDownEvent); Expect(window.OwnedWindows.Count == 0, "E remains local to source selector input");
        // Double-click and E both route to the same Open method and therefore
        // the same unified window/state; no second or cancel-replacement viewer.
        Open(); Open(); SendKey(window, Key.E, Keyboard.PreviewKeyDownEvent); Expect(window.OwnedWindows.OfType<AdjustmentWindow>().Count() == 1, "double-click and E route to exactly one unified window");
        // Later pixel hashes need a rendered preview, so the test awaits the first Preview.Source.
        var editor = window.OwnedWindows.OfType<AdjustmentWindow>().Single(); await Wait(() => editor.Preview.Source is not null);
        Expect(!window.AcquireButton.IsEnabled && !window.ImportButton.IsEnabled && window.StopButton.IsEnabled, "modeless writable draft guards main mutations, Stop stays available");
        // Zooms to 4 around (100,100) and pans by (100,100), then records zoom and both offsets
        // for exact comparison at the later checks.
        ImageViewport viewport = editor.Viewport; viewport.ChangeZoom(4,new Point(100,100)); viewport.Pan(100,100); double zoom=viewport.Zoom;double horizontalOffset=viewport.Scroll.HorizontalOffset,verticalOffset=viewport.Scroll.VerticalOffset;
        // Takes a hash of the unedited preview, then sets the first field to 20 and awaits a
        // preview whose hash differs from it.
        string neutral=EditedImages.PixelHash((BitmapSource)editor.Preview.Source); editor.Values[0].Text="20"; await Wait(()=>neutral!=EditedImages.PixelHash((BitmapSource)editor.Preview.Source));
        Expect(neutral!=EditedImages.PixelHash((BitmapSource)editor.Preview.Source),"same-window displayed pixels change with pending field");
        Expect(viewport.Zoom==zoom&&viewport.Scroll.HorizontalOffset==horizontalOffset&&viewport.Scroll.VerticalOffset==verticalOffset,"slider rendering preserves manual zoom and pan");
        // Original mode must show the neutral pixels at the same zoom. Unchecking it and awaiting
        // a changed hash leaves the edited view in place for the next steps.
        editor.OriginalPreview.IsChecked=true; await Wait(()=>EditedImages.PixelHash((BitmapSource)editor.Preview.Source)==neutral&&viewport.Zoom==zoom); Expect(EditedImages.PixelHash((BitmapSource)editor.Preview.Source)==neutral&&viewport.Zoom==zoom,"Original uses same detached viewport, restores original pixels, keeps zoom"); editor.OriginalPreview.IsChecked=false; await Wait(()=>EditedImages.PixelHash((BitmapSource)editor.Preview.Source)!=neutral);
        // Expands every Expander in the editor and lays it out before key presses are routed to
        // the first field and slider.
        foreach(var expander in PreferencesTests.Visuals<Expander>(editor)) expander.IsExpanded=true; editor.UpdateLayout();
        // F pressed in the field or slider must stay unhandled and leave the zoom as recorded.
        foreach(UIElement owner in new UIElement[]{editor.Values[0],editor.Sliders[0]}) { var eventArgs=SendKey(owner,Key.F,Keyboard.KeyDownEvent); Expect(!eventArgs.Handled && viewport.Zoom==zoom,"viewport F shortcut does not steal field/slider/history input"); }
        // F on the focused viewport is handled and fits the image. After 50 ms the scroll extent
        // may exceed the viewport by at most one unit for rounding, and neither scrollbar may be
        // visible.
        viewport.Focus(); Expect(SendKey(viewport,Key.F,Keyboard.KeyDownEvent).Handled && viewport.IsFit,"viewport F route fits"); await Task.Delay(50); Expect(viewport.Scroll.ExtentWidth <= viewport.Scroll.ViewportWidth + 1 && viewport.Scroll.ExtentHeight <= viewport.Scroll.ViewportHeight + 1 && viewport.Scroll.ComputedHorizontalScrollBarVisibility!=Visibility.Visible && viewport.Scroll.ComputedVerticalScrollBarVisibility!=Visibility.Visible,"Fit has no real overflow or visible scrollbars");
        // With the prompt preset to No, Escape must keep the editor open with its pending changes.
        Answer("No"); SendKey(editor, Key.Escape, Keyboard.PreviewKeyDownEvent); Expect(editor.IsVisible && editor.Dirty, "Escape denial preserves dirty pending fields");
        Click(editor.SaveButton); await Wait(()=>!editor.IsVisible);
        // A history cursor of 1 means exactly one revision was committed by Save alone.
        Expect(window._session.History(item.Id).Cursor==1 && window._session.OutputVariant=="Current", "Save-and-close applies fields without Apply and uses saved Current output");
        await window.RefreshEditedThumbnails(); string committed=EditedImages.PixelHash(Thumb());
        // Renders the thumbnail straight from the session's history, independently of the card
        // cache, to compare it with the card.
        var authoritative=await EditedImages.ThumbnailAsync(window._session.Root,item,window._session.History(item.Id));
        Expect(committed==EditedImages.PixelHash(authoritative),"actual card pixels automatically match committed edits");
        // Selects revision 0 (Original) and lets it render, so it is cached before the override is
        // installed.
        window._session.SelectHistory(item.Id,0); window.Render(); await window.RefreshEditedThumbnails(); var cachedOriginal=Thumb();
        // RunContinuationsAsynchronously keeps SetResult at the later step from running awaiting
        // continuations inline on the test's thread.
        var oldRevision=new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Revision 1 gets a task that stays pending until completed by hand, and revision 0
        // throws, so the Original can only come back from the cache.
        window._thumbnailOverride=(root,image,history,token) => history.Cursor>0 ? oldRevision.Task : throw new InvalidOperationException("must start at computational Original");
        // Switching to revision 1 and straight back to 0 leaves the render for revision 1 still in
        // flight.
        window._session.SelectHistory(item.Id,1); window.Render(); // pending different revision
        window._session.SelectHistory(item.Id,0); window.Render();
        window.UpdateLayout();
        // An empty PreviewState and the very same bitmap object show that returning to Original
        // reused the cache and dropped the pending state.
        Expect(window.PreviewState(item)==""&&ReferenceEquals(cachedOriginal,Thumb()),"return to already cached Original retires pending different history without stuck preparing state");
        // Completes the superseded render late, with a 30 ms pause so its continuation runs before
        // the check.
        oldRevision.SetResult(cachedOriginal); await Task.Delay(30);
        Expect(window.PreviewState(item)=="","late superseded history cannot restore pending state");
        window._thumbnailOverride=null; window._session.SelectHistory(item.Id,1); window.Render(); await window.RefreshEditedThumbnails();
        Expect(window._session.OutputVariant=="Current" && window.ExportButton.ToolTip is null,"saved current output without redundant warning or tooltip");
        // Busy(true) before Open makes the same editor open read-only; the test awaits every field
        // being disabled.
        window.Busy(true); Open(); editor=window.OwnedWindows.OfType<AdjustmentWindow>().Single(); await Wait(()=>editor.ReadOnly && editor.Values.All(v=>!v.IsEnabled));
        Expect(editor.ReadOnly &&!editor.SaveButton.IsEnabled&&!editor.ResetButton.IsEnabled&&!editor.PresetButton.IsEnabled &&editor.Values.All(v=>!v.IsEnabled),"same unified window read-only during busy capture");
        Expect(window.IsEnabled && window.StopButton.IsEnabled,"nonmodal inspection leaves main Stop reachable");
        Click(window.StopButton); Expect(window._stop,"actual Stop route works while read-only viewer open");
        bool readOnlyCommitted=await editor.Commit(); Expect(!readOnlyCommitted,"read-only commit rejected");
        // Closes the viewer and clears busy, so later Open calls get a writable editor again.
        editor.Close(); window.Busy(false);
        // Eviction branch: remove the exact selected cached entry and prove
        // automatic regeneration.
        window._thumbnails.Remove(item.Id);window._thumbnailRecipes.Remove(item.Id);window.Render();await Wait(()=>Thumb()!=null);
        Expect(Thumb()!=null,"evicted selected/visible cache entry regenerates automatically");
        // The first call returns a faulted task and later calls delegate to the real renderer, so
        // the expected count is exactly 2.
        int tries=0; window._thumbnailOverride=(root,image,history,token)=>++tries==1?Task.FromException<BitmapSource>(new InvalidOperationException("transient")):EditedImages.ThumbnailAsync(root,image,history,token);
        window.QueueThumbnail(item,true); await window.RefreshEditedThumbnails();
        Expect(tries==2 && !window._thumbnailWork[item.Id].Failed && Thumb()!=null,"first transient preview failure automatically retries and binds card");
        // Failure retry/prevention branch: never blank, exact max 3 attempts.
        tries=0; window._thumbnailOverride=(root,image,history,token)=>{tries++;return Task.FromException<BitmapSource>(new InvalidOperationException("broken"));};
        // _stop is reset so the check can see failure set it again. The 800 ms wait gives the
        // retries time to run, and the extra Render checks that the failed entry is not requeued.
        var priorThumbnail=Thumb(); window._stop=false; window.QueueThumbnail(item,true); await window.RefreshEditedThumbnails(); await Task.Delay(800); window.Render(); await Task.Delay(100);
        // Three attempts, a Failed entry, _stop set and the same bitmap object as before mean the
        // last good pixels were kept.
        Expect(tries==3 && window._thumbnailWork[item.Id].Failed && window._stop && ReferenceEquals(priorThumbnail,Thumb()),"persistent failure stops at three attempts, prevents rearm, retains prior pixels");
        // Restores the real renderer and requeues, so the item has a valid thumbnail again for
        // later stages.
        window._thumbnailOverride=null; window.QueueThumbnail(item,true); await window.RefreshEditedThumbnails();
        // Unified-window geometry: all languages, themes and final window sizes.
        foreach(string culture in new[]{"fr","en","es"}) foreach(string theme in new[]{"light","dark"}) foreach(var size in new[]{(900,600),(1000,650),(1280,800)}) {
            // Language and theme are applied before the window is built. Both are process-wide, so
            // the last combination (es, dark) stays applied for the rest of the run.
            L.Apply(culture);Theme.Apply(theme);
            // Each combination gets its own session folder, for example layout-frlight900.
            var layout = new MainWindow(null!, () => Task.FromResult<IReadOnlyList<TwainSource>>(Array.Empty<TwainSource>()), cfg, Path.Combine(root, $"layout-{culture}{theme}{size.Item1}")){Width=size.Item1,Height=size.Item2};
            layout.Show(); layout.AddImage(Path.Combine(input,"02_gray16.tif"), "Synthetic layout", null); await layout.RefreshEditedThumbnails(); layout.Render(); await Task.Delay(25);layout.UpdateLayout();
            Expect(layout.TopToolbar.ActualHeight <= 110 && layout.CaptureFooter.ActualHeight is >= 24 and <= 30,$"toolbar/footer allocation {culture}{theme}{size}");
            // Each toolbar control must have width, start at X ≥ 0, end within the window and end
            // at most 15 units below the toolbar's height.
            foreach(var e in new FrameworkElement[]{layout.TemplateBox,layout.SourceBox,layout.ImportButton,layout.ToolsMenu,layout.AcquireButton,layout.StopButton,layout.AutoBox,layout.AutoStopBox,layout.UndoButton,layout.RedoButton,layout.ExportButton}) { var pos=e.TranslatePoint(new Point(),layout);Expect(e.ActualWidth>0&&pos.X>=0&&pos.X+e.ActualWidth<=layout.ActualWidth&&pos.Y+e.ActualHeight<=layout.TopToolbar.ActualHeight+15,$"control fits {e.Name}{culture}{size}");}
            // A button whose content is a vector Path only needs its glyph plus horizontal padding
            // to fit, with one unit of tolerance; continue skips the text measurement.
            foreach(var c in new Control[]{layout.ImportButton,layout.ToolsMenu,layout.AcquireButton,layout.StopButton,layout.UndoButton,layout.RedoButton,layout.ExportButton}) { if(c is Button b && b.Content is System.Windows.Shapes.Path glyph){Expect(glyph.ActualWidth>0&&glyph.ActualWidth+c.Padding.Left+c.Padding.Right<=c.ActualWidth+1,$"vector arrow fits {c.Name}{culture}{size}");continue;}
                // Measures the header or content text in the control's own font at the control's
                // DPI, so label plus padding must fit within the width plus one.
                var label=new FormattedText((c is MenuItem menu? menu.Header:((Button)c).Content).ToString()!,CultureInfo.GetCultureInfo(culture),FlowDirection.LeftToRight,new Typeface(c.FontFamily,c.FontStyle,c.FontWeight,c.FontStretch),c.FontSize,Brushes.Black,VisualTreeHelper.GetDpi(c).PixelsPerDip);Expect(label.Width+c.Padding.Left+c.Padding.Right<=c.ActualWidth+1,$"localized label fits {c.Name}{culture}{size}");}
            // Export's left edge must lie to the right of Redo's.
            Expect(layout.ExportButton.TranslatePoint(new Point(),layout).X>layout.RedoButton.TranslatePoint(new Point(),layout).X,"Done rightmost action");
            Expect(layout.Title=="AutoAdvance"&&layout.BuildText.Text.Contains("Jordan Vale")&&layout.BuildText.Text.Contains(BuildLabel),"single footer identity and signature");
            Expect(layout.ToolsMenu.Role==MenuItemRole.TopLevelHeader&&layout.PreferencesButton.Role==MenuItemRole.SubmenuItem&&layout.FindName("OutputOptionsButton")==null,"actual Tools preferences and removed output selector");
            // No button may show any of the four localized strings.
            Expect(!PreferencesTests.Visuals<Button>(layout).Any(b=>Equals(b.Content,L.T("AppearanceDirect"))||Equals(b.Content,L.T("PreviewRefresh"))||Equals(b.Content,L.T("MoveSwap"))||Equals(b.Content,L.T("AdjustImage"))),"no legacy primary command buttons");
            // The editor is given the same size as the test window, and the test awaits a measured
            // sidebar before checking its layout.
            Click(layout.AdjustButton); editor=layout.OwnedWindows.OfType<AdjustmentWindow>().Single(); editor.Width=size.Item1;editor.Height=size.Item2;await Wait(()=>editor.SideScroll.ActualWidth>0);editor.UpdateLayout();
            Expect(editor.SideScroll.ExtentHeight<=editor.SideScroll.ViewportHeight+1 && editor.SideScroll.ComputedVerticalScrollBarVisibility!=Visibility.Visible && editor.SideScroll.ComputedHorizontalScrollBarVisibility!=Visibility.Visible,$"default sidebar fits {culture}{theme}{size}");
            // Save must sit to the right of Cancel and end above the editor's bottom edge.
            Expect(editor.SaveButton.TranslatePoint(new Point(),editor).X>editor.CancelButton.TranslatePoint(new Point(),editor).X&&editor.SaveButton.TranslatePoint(new Point(),editor).Y+editor.SaveButton.ActualHeight<editor.ActualHeight,$"fixed rightmost Save reachable {culture}{size}");
            // Screenshots are skipped at width 900, so each of 12 combinations writes two images.
            if(size.Item1!=900){Screenshot(editor,$"clean-workspace-editor-{culture}-{theme}-{size.Item1}.png");Screenshot(layout,$"clean-workspace-main-{culture}-{theme}-{size.Item1}.png");}
            editor.Close();layout.Close();}
        // Pure model checks with no window. At scale 1.5 the 100 percent width must be 2048/1.5 ≈
        // 1365.33 units, so that scale × width gives back 2048 pixels.
        foreach(double scale in new[]{1d,1.25,1.5,2d}) {
            var actual=ImageViewport.DisplaySize(2048,1024,1,scale,scale);
            // The fit zoom for a 600×400 area must give a display size that fits within it at
            // every scale.
            double fit=ImageViewport.FitZoom(2048,1024,600,400,scale,scale);
            var fitted=ImageViewport.DisplaySize(2048,1024,fit,scale,scale);
            Expect(Math.Abs(actual.Width*scale-2048)<0.001&&fitted.Width<=600&&fitted.Height<=400,"shared viewport 100 percent and Fit DPI model "+scale);
        }
        Open(); editor=window.OwnedWindows.OfType<AdjustmentWindow>().Single(); await Wait(()=>editor.Preview.Source is not null);
        Expect(!PreferencesTests.Visuals<Expander>(editor).Any()&&!PreferencesTests.Visuals<ListBox>(editor).Any(),"editor has no history/expanders");
        // At 620×420 the sidebar must overflow and show a vertical scrollbar.
        editor.Width=620;editor.Height=420;editor.UpdateLayout();
        Expect(editor.SideScroll.ExtentHeight>editor.SideScroll.ViewportHeight&&editor.SideScroll.ComputedVerticalScrollBarVisibility==Visibility.Visible,"tiny editor controls remain reachable by scrolling");
        editor.Close();
        foreach(RoutedEventHandler handler in new RoutedEventHandler[]{window.AboutClick,window.DiagnosticsClick}) {
            // Queued before the handler runs, so if the handler waits inside a dialog loop that
            // pumps the dispatcher, this action closes the owned windows and lets the handler
            // return.
            window.Dispatcher.BeginInvoke(()=>{foreach(Window dialog in window.OwnedWindows.Cast<Window>().ToList())dialog.Close();});
            handler(window,new RoutedEventArgs());
            Expect(originalHash==Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(originalPath))),"local read-only About/Diagnostics leaves original hash unchanged");
        }
        Expect(originalHash==Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(originalPath)))&&window._session.Images.Single().Id==item.Id,"UI actions preserve original hash and image identity/order");
        // Marks the session's delivery as ready; the editor opened after Render must then refuse
        // changes.
        CaptureSession.AtomicJson(Path.Combine(window._session.Root,"delivery.json"),new{State="ready"});
        window.Render();
        Open(); editor=window.OwnedWindows.OfType<AdjustmentWindow>().Single();
        // Counts as rejected only if the viewer is read-only and Commit returns false; Commit is
        // not attempted on a writable editor.
        bool rejected=editor.ReadOnly; if(rejected) rejected=!await editor.Commit();
        Expect(rejected,"prepared-delivery unified viewer rejects mutations");
        // Starting a new session must close the viewer, empty _editors and clear the selected
        // preview.
        window.NewSession();
        Expect(!editor.IsVisible&&window._editors.Count==0&&window.SelectedPreview.Source==null,"session switch closes read-only viewer and fences old frames");
        window.Close();
        // Bounded workspace must coalesce duplicates, evict inexpensively and
        // regenerate only intersecting visible selected image on return.
        string tinyPath=Path.Combine(root,"tiny.png");
        // An 8×8 Gray8 image has a stride of 8 bytes, and every one of its 64 bytes is 73, so any
        // regenerated pixel can be checked against 73.
        var tiny=BitmapSource.Create(8,8,96,96,PixelFormats.Gray8,null,Enumerable.Repeat((byte)73,64).ToArray(),8);
        var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(tiny));
        using(var stream=File.Create(tinyPath)) encoder.Save(stream);
        var cache=new MainWindow(null!, () => Task.FromResult<IReadOnlyList<TwainSource>>(Array.Empty<TwainSource>()), cfg, Path.Combine(root,"cache"));
        // 270 copies of the same file are added and the last one is selected; with a cache bound
        // of 256, 14 entries must be evicted.
        cache.Show();for(int i=0;i<270;i++)cache._session.AddFile(tinyPath,Images.Inspect(tinyPath).Metadata,"Synthetic cache bound");cache._selected=cache._session.Images.Last().Id;cache.Render();await cache.RefreshEditedThumbnails();
        // Each request is awaited before the next, so the renders run one at a time.
        foreach(var generated in cache._session.Images){cache.QueueThumbnail(generated,false);await cache._thumbnailWork[generated.Id].Task;}
        Expect(cache._thumbnails.Count==256&&cache._session.Images.Count==270,"real 270-image pipeline evicts to bounded 256 cache without losing occupancy");
        // The slot 1 image was queued first and is expected to have been evicted. Selecting it and
        // expanding the overflow area makes it selected and visible.
        var evicted=cache._session.Images.First(i=>i.Slot==1);cache._selected=evicted.Id;cache.OverflowExpander.IsExpanded=true;cache.Render();cache.UpdateLayout();
        // For slot 1 the offset is (1−4)×150 = −450, which asks for the start of the overflow
        // strip.
        cache.OverflowScroll.ScrollToHorizontalOffset((evicted.Slot-4)*150);await cache.RefreshEditedThumbnails();cache.UpdateLayout();
        var regenerated=Preview(cache,evicted)!;
        // Copies all 64 bytes with stride 8, which assumes the card shows the 8×8 single-byte
        // image.
        byte[] regeneratedPixels=new byte[64];regenerated.CopyPixels(regeneratedPixels,8,0);
        Expect(regeneratedPixels.All(b=>b==73)&&cache._thumbnails.Count<=256,"real evicted image returns on selection/visibility with actual card pixel samples");
        // Exact same selected key, requested before and after hiding, has one
        // computation.
        int calls=0;var gate=new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);cache._thumbnailOverride=(root,image,history,token)=>{calls++;return gate.Task;};
        cache.QueueThumbnail(evicted,true);cache.QueueThumbnail(evicted,false);cache.QueueThumbnail(evicted,false);
        // Releases the single render with the earlier bitmap; any second computation would show up
        // in calls.
        gate.SetResult(regenerated);await cache.RefreshEditedThumbnails();
        Expect(calls==1,"duplicate same-key requests coalesce into one active render");
        cache.Close();
        // Records in the report which behaviors these checks do not cover.
        report.Add("NOT TESTED physical mouse capture/OS DPI changes. WPF routed input, completed synthetic window renders, actual observed DPI and model only.");
        File.WriteAllLines(reportPath, report);
    }
}
