/*
 * Builds the main window's controls in code, wires their events and handles the window's lifecycle
 * and keys. Showing the window starts source discovery. Closing sets the closed flag before it
 * stops previews, the source list, the discovery worker and the session, and then completes the
 * broker lifetime. Thumbnails are queued only for the images that are visible, with the selected
 * image first.
 */
using System.IO.Pipes;
using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes; using AutoAdvance.Core; using System.Text.Json; using Microsoft.Win32;
namespace AutoAdvance.Desktop;
/// <summary>Broker-owned scanner control, equipment discovery and pure-image storage.</summary>
public partial class MainWindow:Window{
 sealed class PreviewWork{internal readonly string Key;internal readonly CancellationTokenSource Cancel=new();internal Task Task=Task.CompletedTask;internal bool Failed,Pending=true;public PreviewWork(string key)=>Key=key;}
 /// <summary>
 /// Sorting descending on "is selected" puts the selected image first, because true sorts after
 /// false.
 /// </summary>
 void QueueVisiblePreviews(){if(_session==null||_closed)return;var visible=RelevantImages();foreach(var image in _session.Images.Where(i=>visible.Contains(i.Id)).OrderByDescending(i=>i.Id==_selected))QueueThumbnail(image,false);}
 sealed record Placement(Guid Session,Guid Image,OrganizationTarget Source);
 /// <summary>
 /// The closed flag is set first so that QueueVisiblePreviews stops queuing work during shutdown.
 /// </summary>
 async void WindowShown(object sender,RoutedEventArgs e){if(!_testing||_enumerateOverride!=null)await DiscoverSources();}void WindowClosed(object sender,EventArgs e){_closed=true;CancelPreviews();_sources?.Close();_discoveryWorker.KillOwnWorker();_session?.Dispose();ScheduleRecovery();_brokerLifetime.TrySetResult();}
 /// <summary>
 /// A key that a text input owns is left to that input. Escape cancels a pending move first and
 /// only stops capture when no move is pending.
 /// </summary>
 async void WindowKeyDown(object sender,KeyEventArgs e){if(e.Handled||ImageViewport.InputOwnsKeys(e.OriginalSource)||ImageViewport.InputOwnsKeys(Keyboard.FocusedElement))return;if(e.Key==Key.E&&Keyboard.Modifiers==ModifierKeys.None){AdjustClick(this,new());e.Handled=true;}else if(e.Key==Key.Escape&&_placement!=null){_placement=null;Render();Status(L.T("MoveCancelled"));e.Handled=true;}else if(e.Key==Key.Escape){StopClick(this,new());e.Handled=true;}
  // Handled is set before the await because routing finishes synchronously, and setting it after
  // would be too late.
  if(e.Key==Key.F5&&!_busy){e.Handled=true;await CaptureLoop();}if(e.Key==Key.Delete&&!_busy){Delete(false);e.Handled=true;}}
 internal static bool InputOwnsKeys(object source)=>source is TextBoxBase||source is DependencyObject d&&TextAncestor(d);
 /// <summary>
 /// DockPanel's last child fills the space left over, so the body sits between the docked toolbar
 /// and the footer.
 /// </summary>
 public void InitializeComponent(){
  Width=1280;Height=800;SetResourceReference(BackgroundProperty,"Surface");SetResourceReference(ForegroundProperty,"Text");
  TemplateBox=new();TemplateBox.SelectionChanged+=TemplateChanged;SourceBox=new();SourceBox.SelectionChanged+=SourceChanged;ImportButton=new();ImportButton.Click+=ImportClick;
  PreferencesButton=new();PreferencesButton.Click+=PreferencesClick;ManageTemplatesButton=new();ManageTemplatesButton.Click+=ManageTemplatesClick;ConfigButton=new();ConfigButton.Click+=ConfigClick;RefreshButton=new();RefreshButton.Click+=RefreshClick;NewButton=new();NewButton.Click+=NewClick;RecoverButton=new();RecoverButton.Click+=RecoverClick;
  var openFolder=new MenuItem();openFolder.Click+=OpenFolderClick;AdjustButton=new();AdjustButton.Click+=AdjustClick;DeleteButton=new();DeleteButton.Click+=DeleteClick;RetakeButton=new();RetakeButton.Click+=RetakeClick;
  var storage=new MenuItem();storage.Click+=StorageClick;var diagnostics=new MenuItem();diagnostics.Click+=DiagnosticsClick;var about=new MenuItem();about.Click+=AboutClick;
  var loadSequence=new MenuItem();loadSequence.Click+=LoadSequenceClick;var generate=new MenuItem();generate.Click+=GenerateClick;var kill=new MenuItem();kill.Click+=KillClick;
  ToolsMenu=new();foreach(var item in new[]{PreferencesButton,ManageTemplatesButton,ConfigButton,RefreshButton,NewButton,RecoverButton,openFolder,AdjustButton,DeleteButton,RetakeButton,loadSequence,generate,kill,storage,diagnostics,about})ToolsMenu.Items.Add(item);
  var menu=new Menu();menu.Items.Add(ToolsMenu);
  ExportButton=new();ExportButton.Click+=ExportClick;AcquireButton=new();AcquireButton.Click+=AcquireClick;StopButton=new();StopButton.Click+=StopClick;AutoBox=new(){IsChecked=true};AutoStopBox=new();AutoStopBox.Click+=AutoStopClick;UndoButton=new();UndoButton.Click+=UndoClick;RedoButton=new();RedoButton.Click+=RedoClick;
  TopToolbar=new(){Orientation=Orientation.Horizontal};foreach(var control in new UIElement[]{TemplateBox,SourceBox,ImportButton,menu,AcquireButton,StopButton,AutoBox,AutoStopBox,UndoButton,RedoButton,ExportButton})TopToolbar.Children.Add(control);
  CountText=new();MouthCanvas=new(){Width=DentalTemplate.CanvasWidth,Height=DentalTemplate.CanvasHeight};MouthFit=new(){Child=MouthCanvas};SlotsPanel=new(){Orientation=Orientation.Horizontal};OverflowScroll=new(){Content=SlotsPanel,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};OverflowScroll.ScrollChanged+=VisiblePreviewsChanged;OverflowExpander=new(){Content=OverflowScroll};foreach(var control in new Control[]{AutoBox,AutoStopBox,OverflowExpander})control.SetResourceReference(ForegroundProperty,"Text");
  var body=new Grid();body.RowDefinitions.Add(new(){Height=GridLength.Auto});body.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});body.RowDefinitions.Add(new(){Height=GridLength.Auto});Grid.SetRow(MouthFit,1);Grid.SetRow(OverflowExpander,2);body.Children.Add(CountText);body.Children.Add(MouthFit);body.Children.Add(OverflowExpander);
  StatusText=new();var aboutButton=new Button();aboutButton.Click+=AboutClick;BuildText=new();
  CaptureFooter=new();CaptureFooter.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});CaptureFooter.ColumnDefinitions.Add(new(){Width=GridLength.Auto});CaptureFooter.ColumnDefinitions.Add(new(){Width=GridLength.Auto});Grid.SetColumn(aboutButton,1);Grid.SetColumn(BuildText,2);CaptureFooter.Children.Add(StatusText);CaptureFooter.Children.Add(aboutButton);CaptureFooter.Children.Add(BuildText);
  var root=new DockPanel();DockPanel.SetDock(TopToolbar,Dock.Top);DockPanel.SetDock(CaptureFooter,Dock.Bottom);root.Children.Add(TopToolbar);root.Children.Add(CaptureFooter);root.Children.Add(body);Content=root;
  // Texts are looked up by key in the application resources that L.Apply fills, so a language
  // applied later relabels an open window.
  foreach(var(control,key)in new(FrameworkElement,string)[]{(ImportButton,"Import"),(ToolsMenu,"Tools"),(PreferencesButton,"Preferences"),(ManageTemplatesButton,"Manage"),(ConfigButton,"Config"),(RefreshButton,"RefreshSources"),(NewButton,"NewBatch"),(RecoverButton,"RecoverTitle"),(openFolder,"OpenFolder"),(AdjustButton,"AdjustImage"),(DeleteButton,"Delete"),(RetakeButton,"Retake"),(loadSequence,"LoadSequence"),(generate,"GenerateImages"),(kill,"KillWorker"),(storage,"TemporaryStorage"),(diagnostics,"Diagnostics"),(about,"About"),(AcquireButton,"Acquire"),(StopButton,"Stop"),(AutoBox,"AutoCapture"),(AutoStopBox,"AutoStop"),(ExportButton,"Done"),(aboutButton,"About")})control.SetResourceReference(control is MenuItem?HeaderedItemsControl.HeaderProperty:ContentControl.ContentProperty,key);
 }
}
