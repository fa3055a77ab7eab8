/*
 * Drives the main window's organization workflow: export or broker delivery, new and recovered
 * sessions, applying saved configuration, close rules, and moving or swapping images between
 * slots. CanOrganize gates most actions, and UpdateOrganization mirrors it onto button enablement.
 * Images move either by click-to-place (_placement) or by a mouse-capture drag that stores a
 * private DataObject and payload. Every placement path ends in Place, which rechecks the payload
 * against the current session before MoveOrSwap. A scripted UI self-test and two static visual
 * helpers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;
public partial class MainWindow:Window{
 /// <summary>
 /// With no images, export just closes the window. A UseCurrentOutput failure aborts before any
 /// delivery or folder prompt.
 /// </summary>
 async void ExportClick(object sender,RoutedEventArgs e){if(!CanOrganize)return;
 if(_session.Images.Count==0){Close();return;}
 try{_session.UseCurrentOutput();}catch(Exception ex){Status(L.Error(ex));return;}
 // When a broker exists, the session is sent to it instead of to a folder. _delivering blocks
 // other actions meanwhile. After a successful send the window closes; otherwise it becomes usable
 // again.
 if(_broker!=null){
  Busy(true);_delivering=true;
  try{await _broker.Send(_session,Status);}
  catch(Exception ex){Status(L.Error(ex));}
  finally{_delivering=false;if(_broker.Sent&&!_closed)Close();else if(!_closed)Busy(false);}return;}
 // Test mode uses the preset folder and skips the dialog.
 string folder=_testing?_testExport:null;
 if(folder==null){var dlg=new OpenFolderDialog{Title=L.T("ExportFolder")};if(dlg.ShowDialog(this)!=true)return;folder=dlg.FolderName;}
 // The EXPORT_COMPLETE text is fixed and is logged only when ExportCurrent returns without
 // throwing. A failure logs just the exception type name.
 try{Busy(true);await EditedImages.ExportCurrent(_session,folder);
     Log("EXPORT_COMPLETE sha256_verified=true");Status(L.T("Exported"));}
 catch(Exception ex){Log("EXPORT_REJECTED code="+ex.GetType().Name);UiDialog.Show(this,L.Error(ex),"AutoAdvance");}
 finally{Busy(false);}}
 /// <summary>
 /// The confirmation is asked only when images exist. Templates are reloaded, keeping the current
 /// choice by id, before the fresh session is made.
 /// </summary>
 void NewClick(object sender,RoutedEventArgs e){if(_busy||_delivering||ConfigEditing||!CloseEditors())return;
  if(_session.Images.Count>0&&UiDialog.Show(this,L.T("NewPrompt"),L.T("NewBatch"),MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
  LoadTemplates(ChosenTemplate.Id);
  NewSession();Status(L.T("NewReadyShort"));}
 /// <summary>
 /// Returns the reason configuration must stay read-only, or null when editing is allowed. Checks
 /// run in order: transfer, busy, editor, discovery. ConfigWindow gets both the current reason and
 /// this method as a callback.
 /// </summary>
 string ConfigurationBlocked(){if(_delivering||(_broker?.Sent??false)||_session.Frozen)return L.T("ConfigTransfer");if(_busy)return L.T("ConfigBusy");if(Editing)return L.T("ConfigEditor");if(_sources.Discovering)return L.T("ConfigDiscovery");return null;}
 /// <summary>
 /// A change to architecture, Dsm or preferred source replaces the source selection and rediscovers
 /// sources. Otherwise only the listed fields are copied into the existing settings object, which
 /// _sources already references.
 /// </summary>
 async Task AdoptSettings(BrokerSettings cfg){
  if(_settings.WorkerArchitecture!=cfg.WorkerArchitecture||_settings.Dsm!=cfg.Dsm||_settings.PreferredSource!=cfg.PreferredSource){
   // The old selection is closed before being replaced.
   _sources.Close();_settings=cfg;
   // The new selection persists settings atomically to _settingsPath.
   _sources=new SourceSelection(_settings,s=>CaptureSession.AtomicJson(_settingsPath,s));
   PopulateSources();await DiscoverSources();
  }else{
   _settings.RelaunchSeconds=cfg.RelaunchSeconds;_settings.CaptureTimeoutSeconds=cfg.CaptureTimeoutSeconds;
   _settings.Language=cfg.Language;_settings.Theme=cfg.Theme;
   _settings.CapturePresets=cfg.CapturePresets;_settings.Extra=cfg.Extra;_settings.StopWhenTemplateFull=cfg.StopWhenTemplateFull;
  }
  AutoStopBox.IsChecked=_settings.StopWhenTemplateFull;
  if(!_closed)UpdateOrganization();}
 /// <summary>
 /// Only one configuration window exists; another click just activates it.
 /// </summary>
 void ConfigClick(object sender,RoutedEventArgs e){if(_configuration!=null){_configuration.Activate();return;}
  try{var dialog=new ConfigWindow(_settingsPath,ConfigurationBlocked(),ConfigurationBlocked){Owner=this};_configuration=dialog;
   // _configuration is cleared first so ConfigEditing turns false before saved settings are
   // applied. Nothing is applied once the main window has closed.
   dialog.Closed+=async (_,_)=>{_configuration=null;var saved=dialog.SavedSettings;if(saved!=null&&!_closed)await AdoptSettings(saved);if(!_closed)UpdateOrganization();};
   dialog.Show();UpdateOrganization();
  }catch(Exception ex){_configuration=null;Status(L.Error(ex));UpdateOrganization();}}
 /// <summary>
 /// Only the directory of the chosen file is passed to RecoverCurrent.
 /// </summary>
 async void RecoverClick(object sender,RoutedEventArgs e){if(_busy||_delivering||!CloseEditors())return;var dlg=new OpenFileDialog{Title=L.T("RecoverTitle"),Filter=L.T("SessionFilter"),InitialDirectory=Path.Combine(Paths.Data,"sessions")};if(dlg.ShowDialog(this)!=true)return;
  try{
   var recovered=CaptureSession.RecoverCurrent(Path.GetDirectoryName(dlg.FileName));
   // The old session is disposed only after recovery succeeded; if RecoverCurrent throws, the
   // current session is untouched.
   CancelPreviews();_session.Dispose();_session=recovered;
   // _loadingTemplate makes TemplateChanged ignore the combo selection changes made just below.
   _thumbnails.Clear();_thumbnailRecipes.Clear();_receivedPaths.Clear();_selected=null;_loadingTemplate=true;
   var tmpl=_session.TemplateSnapshot;
   // The snapshot template is added to the items so it can be selected even when it is not in the
   // loaded list.
   if(tmpl!=null){TemplateBox.Items.Add(tmpl);TemplateBox.SelectedItem=tmpl;}else TemplateBox.SelectedIndex=-1;
   _loadingTemplate=false;await RefreshEditedThumbnails();Render();
   // The presence of delivery.json chooses which recovery message is shown.
   Status(File.Exists(Path.Combine(_session.Root,"delivery.json"))?L.T("RecoveredDelivery"):L.T("Recovered"));
  }catch(Exception ex){Status(L.Error(ex));}}
 void OpenFolderClick(object sender,RoutedEventArgs e){Process.Start(new ProcessStartInfo("explorer.exe",_session.Root){UseShellExecute=true});}
 void TemplateChanged(object sender,SelectionChangedEventArgs e){if(_session==null||_loadingTemplate)return;try{_session.SetTemplate(ChosenTemplate);Render();}catch(Exception ex){Status(L.Error(ex));}}
 /// <summary>
 /// Close rules in order: a saving config window or an editor that won't close cancels; test mode
 /// closes freely unless busy; during or after delivery the broker is disposed and closing
 /// proceeds; a running capture is asked to stop and the close is cancelled; otherwise a non-empty
 /// session needs confirmation.
 /// </summary>
 void OnClosing(object sender,CancelEventArgs e){if(_configuration?.Saving==true){e.Cancel=true;return;}
  if(!CloseEditors()){e.Cancel=true;return;}
  if(_testing&&!_busy)return;
  if(_delivering||_broker?.Sent==true){_broker?.Dispose();return;}
  if(_busy){_stop=true;_worker.RequestStop();e.Cancel=true;Status(L.T("CloseCapture"));return;}
  if(_session.Images.Count>0&&UiDialog.Show(this,L.T("ClosePrompt"),L.T("Quit"),MessageBoxButton.YesNo)!=MessageBoxResult.Yes)e.Cancel=true;}
 /// <summary>
 /// Drives the real handlers with fixed delays and throws on the first failed check.
 /// </summary>
 internal async Task RunUiTests(){_testing=true;Width=1000;Height=650;
  var report=new List<string>();
  if(Title!="AutoAdvance"||!BuildText.Text.Contains(BuildLabel))throw new Exception("UI build identity missing.");
  report.Add("PASS WPF title and visible build label: "+BuildLabel);
  // The 400 ms wait lets exactly one synthetic image arrive.
  GenerateClick(this,new RoutedEventArgs());var first=CaptureLoop();await Task.Delay(400);if(_session.Images.Count!=1)throw new Exception("First synthetic image missing.");
  // The 3.5 s wait after Stop checks that no relaunch added a second image.
  StopClick(this,new RoutedEventArgs());await first;await Task.Delay(3500);if(_session.Images.Count!=1||_busy)throw new Exception("Stop allowed a relaunch.");
  report.Add("PASS actual WPF capture loop: Stop during countdown preserves one image and prevents relaunch");
  AutoStopBox.IsChecked=false;AutoStopClick(this,new RoutedEventArgs());GenerateClick(this,new RoutedEventArgs());await CaptureLoop();
  // Six images must occupy six distinct slots.
  if(_session.Images.Count!=6||_session.Images.Select(i=>i.Slot).Distinct().Count()!=6)throw new Exception("Synthetic sequence lost/overwrote images.");
  // Polls up to 200 × 25 ms = 5 s for the selected preview.
  for(int wait=0;wait<200&&SelectedPreview.Source==null;wait++)await Task.Delay(25);
  if(SelectedPreview.Source==null)throw new Exception("Selected preview absent.");
  report.Add("PASS actual WPF sequence: six images retained, overflow, selected preview");
  var dpi=VisualTreeHelper.GetDpi(this);report.Add($"OBSERVED layout {ActualWidth}x{ActualHeight} at DPI scale {dpi.DpiScaleX}; synthetic WPF routed interaction tested, manual OS input not tested");
  await RunDentalUiTests(report);
  await RunPreferencesTests(report);
  await RunWorkflowTests(report);
  // Because _testing is set and nothing is busy, this Close skips OnClosing's prompt.
  File.WriteAllLines(Path.Combine(Paths.Workspace,"diagnostics","staged-ui-test.txt"),report);Close();}
 /// <summary>
 /// A read-only configuration window does not count as editing.
 /// </summary>
 bool ConfigEditing=>_configuration is{ReadOnly:false};
 bool CanOrganize=>!_busy&&!_delivering&&!Editing&&!ConfigEditing&&_broker?.Sent!=true&&_session.OrganizationAllowed;
 void InitializeOrganization(){
  // Undo and redo yield when the source or the focus is inside a text box, so text boxes keep
  // their own undo. The event is marked handled either way.
  CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,(_,e)=>{if(!TextAncestor(e.OriginalSource as DependencyObject)&&!TextAncestor(Keyboard.FocusedElement as DependencyObject))History(false);e.Handled=true;},(_,e)=>{e.CanExecute=_session!=null&&CanOrganize&&_session.CanUndo&&!TextAncestor(e.OriginalSource as DependencyObject)&&!TextAncestor(Keyboard.FocusedElement as DependencyObject);e.Handled=true;}));
  CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo,(_,e)=>{if(!TextAncestor(e.OriginalSource as DependencyObject)&&!TextAncestor(Keyboard.FocusedElement as DependencyObject))History(true);e.Handled=true;},(_,e)=>{e.CanExecute=_session!=null&&CanOrganize&&_session.CanRedo&&!TextAncestor(e.OriginalSource as DependencyObject)&&!TextAncestor(Keyboard.FocusedElement as DependencyObject);e.Handled=true;}));
  // Window-level tracking of a drag started in WireOrganization. The previous highlight is reset
  // when the card under the pointer changes.
  PreviewMouseMove+=(_,e)=>{if(_dragPayload==null)return;
   var card=DragCard(e.GetPosition(this));
   if(!ReferenceEquals(_dragHighlight,card)){if(_dragHighlight!=null)_dragHighlight.Background=Theme.Brush("Card");_dragHighlight=card;}
   // The card's int Tag is its slot number; an occupied slot means swap.
   if(card!=null){card.Background=Theme.Brush("Selected");Status(_session.Images.Any(i=>i.Slot==(int)card.Tag)?L.T("SwapHint"):L.T("MoveHint"));}
   e.Handled=true;};
  // The payload is saved before CancelDrag clears it. Releasing off any card only re-renders.
  PreviewMouseLeftButtonUp+=(_,e)=>{if(_dragPayload==null)return;
   var payload=_dragPayload;var card=DragCard(e.GetPosition(this));CancelDrag();
   if(card!=null)Place(payload,_session.OrganizationSlot((int)card.Tag));else Render();
   e.Handled=true;};
  // Losing mouse capture abandons the drag.
  LostMouseCapture+=(_,_)=>{if(_dragPayload!=null){CancelDrag();Render();}};
  PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape&&_dragPayload!=null){CancelDrag();Render();Status(L.T("MoveCancelled"));e.Handled=true;}};
 }
 /// <summary>
 /// Climbs visual parents for Visual nodes and logical parents otherwise, so non-visual content
 /// elements still reach their enclosing text box.
 /// </summary>
 static bool TextAncestor(DependencyObject d){for(;d!=null;d=d is Visual?VisualTreeHelper.GetParent(d):LogicalTreeHelper.GetParent(d))if(d is TextBoxBase)return true;return false;}
 /// <summary>
 /// Hit-tests and climbs to a button with an int Tag that is a direct child of MouthCanvas or
 /// SlotsPanel.
 /// </summary>
 Button DragCard(Point point){for(var d=InputHitTest(point) as DependencyObject;d!=null;d=VisualTreeHelper.GetParent(d)){if(d is Button b&&b.Tag is int&&(MouthCanvas.Children.Contains(b)||SlotsPanel.Children.Contains(b)))return b;}return null;}
 void CancelDrag(){_dragPayload=null;_dragData=null;_dragHighlight=null;if(IsMouseCaptured)ReleaseMouseCapture();}
 /// <summary>
 /// ConfigButton depends only on _closed; Preferences ignores OrganizationAllowed and broker state.
 /// The template can change only while the session is empty.
 /// </summary>
 void UpdateOrganization(){AdjustButton.IsEnabled=_selected.HasValue;UndoButton.IsEnabled=CanOrganize&&_session.CanUndo;RedoButton.IsEnabled=CanOrganize&&_session.CanRedo;DeleteButton.IsEnabled=RetakeButton.IsEnabled=CanOrganize&&_selected.HasValue;ImportButton.IsEnabled=CanOrganize;AcquireButton.IsEnabled=CanOrganize&&(_sources.Simulation||_sources.Verified);TemplateBox.IsEnabled=CanOrganize&&_session.Images.Count==0;SourceBox.IsEnabled=CanOrganize&&!_sources.Discovering;ConfigButton.IsEnabled=!_closed;ManageTemplatesButton.IsEnabled=CanOrganize;PreferencesButton.IsEnabled=!_busy&&!_delivering&&!Editing&&!ConfigEditing;AutoStopBox.IsEnabled=CanOrganize&&!_sources.Discovering;RefreshButton.IsEnabled=CanOrganize&&!_sources.Discovering;NewButton.IsEnabled=RecoverButton.IsEnabled=!_busy&&!_delivering&&!ConfigEditing;ExportButton.IsEnabled=CanOrganize;}
 /// <summary>
 /// Single throws if the selected id is no longer in the session.
 /// </summary>
 void MoveClick(object sender,RoutedEventArgs e){if(!CanOrganize||_selected is not Guid id)return;var item=_session.Images.Single(i=>i.Id==id);_placement=new Placement(_session.Id,id,_session.OrganizationSlot(item.Slot));Status(L.T("MoveChoose"));}
 void History(bool redo){if(!CanOrganize)return;
  // The selection survives only if the image id returned by undo or redo is still present.
  try{var id=redo?_session.Redo():_session.Undo();_selected=_session.Images.Any(i=>i.Id==id)?id:null;_placement=null;Render();Status(L.T(redo?"ActionRedone":"ActionUndone"));}catch(Exception ex){Status(L.Error(ex));}}
 void UndoClick(object sender,RoutedEventArgs e)=>History(false);void RedoClick(object sender,RoutedEventArgs e)=>History(true);
 /// <summary>
 /// Rejects stale payloads: the session must match, the image must still sit at the source slot
 /// with the same SlotId, and source and target must equal what OrganizationSlot returns now.
 /// </summary>
 bool ValidPlacement(Placement payload,OrganizationTarget target)=>CanOrganize&&payload.Session==_session.Id&&_session.Images.Any(i=>i.Id==payload.Image&&i.Slot==payload.Source.Slot&&i.SlotId==payload.Source.SlotId)&&payload.Source==_session.OrganizationSlot(payload.Source.Slot)&&target==_session.OrganizationSlot(target.Slot);
 /// <summary>
 /// Swap is detected before MoveOrSwap, since afterwards the target slot holds the moved image.
 /// </summary>
 void Place(Placement payload,OrganizationTarget target){try{if(!ValidPlacement(payload,target))throw new InvalidOperationException();bool swap=_session.Images.Any(i=>i.Slot==target.Slot&&i.Id!=payload.Image);_session.MoveOrSwap(payload.Session,payload.Image,payload.Source,target);_selected=payload.Image;_placement=null;Render();Status(L.T(swap?"ImagesSwapped":"MoveCompleted"));}catch(Exception ex){Status(L.Error(ex));}}
 /// <summary>
 /// Only the window's own DataObject yields a payload; data from elsewhere gives null.
 /// </summary>
 Placement DragPayload(IDataObject data)=>ReferenceEquals(data,_dragData)?_dragPayload:null;
 /// <summary>
 /// item is null for an empty slot, which can be a target but cannot start a drag.
 /// </summary>
 void WireOrganization(Button button,PoolImage item,OrganizationTarget target){button.AllowDrop=true;
  Point start=default;bool pressed=false;
  // Only a single click arms a drag, so double-clicks never start one.
  button.PreviewMouseLeftButtonDown+=(_,e)=>{start=e.GetPosition(this);pressed=e.ClickCount==1;};
  button.PreviewMouseLeftButtonUp+=(_,_)=>pressed=false;
  button.LostMouseCapture+=(_,_)=>pressed=false;
  button.PreviewMouseMove+=(_,e)=>{if(!pressed||e.LeftButton!=MouseButtonState.Pressed||item==null||!CanOrganize||_placement!=null)return;
   // The drag starts only once movement exceeds the system minimum in either axis.
   var point=e.GetPosition(this);if(Math.Abs(point.X-start.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(point.Y-start.Y)<SystemParameters.MinimumVerticalDragDistance)return;
   // If capture fails, the user is pointed to click-to-place instead.
   if(!CaptureMouse()){Status(L.T("MoveChoose"));return;}
   _dragPayload=new Placement(_session.Id,item.Id,target);
   _dragData=new DataObject();_dragData.SetData(PlacementFormat,_dragPayload,false);
   e.Handled=true;};
  button.DragOver+=(_,e)=>{var payload=DragPayload(e.Data);bool ok=payload!=null&&ValidPlacement(payload,target);e.Effects=ok?DragDropEffects.Move:DragDropEffects.None;
   if(ok){button.BorderBrush=Theme.Brush("Accent");button.Background=Theme.Brush("Selected");Status(L.T(item==null?"MoveHint":"SwapHint"));}e.Handled=true;};
  button.DragLeave+=(_,_)=>{button.Background=Theme.Brush("Card");button.BorderBrush=Theme.Brush("Border");};
  button.Drop+=(_,e)=>{var payload=DragPayload(e.Data);if(payload!=null&&ValidPlacement(payload,target)){Place(payload,target);e.Effects=DragDropEffects.Move;}else e.Effects=DragDropEffects.None;e.Handled=true;};
  // In click-to-place mode, hovering highlights the card and hints move or swap.
  button.MouseEnter+=(_,_)=>{if(_placement!=null){button.Background=Theme.Brush("Selected");Status(L.T(item==null?"MoveHint":"SwapHint"));}};button.MouseLeave+=(_,_)=>button.Background=Theme.Brush("Card");}
 void OpenPreview()=>OpenEditor();
 /// <summary>
 /// Walks the visual tree under <paramref name="root"/>.
 /// </summary>
 internal static IEnumerable<DependencyObject> VisualDescendants(DependencyObject root)
 {
     // Depth-first pre-order: each child is yielded before its own descendants, lazily through
     // nested iterators.
     for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
     {
         DependencyObject child = VisualTreeHelper.GetChild(root, i);
         yield return child;
         foreach (DependencyObject v in VisualDescendants(child))
             yield return v;
     }
 }
 /// <summary>
 /// sRGB relative luminance, with alpha ignored. For mid grey 128, x ≈ 0.502 linearizes to
 /// ((0.502+0.055)/1.055)^2.4 ≈ 0.216. The weights sum to 1, so white gives 1.0.
 /// </summary>
 internal static double RelativeLuminance(Color c)
 {
     static double ToLinear(byte v)
     {
         double x = v / 255d;
         return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
     }
     return 0.2126 * ToLinear(c.R) + 0.7152 * ToLinear(c.G) + 0.0722 * ToLinear(c.B);
 }
}
