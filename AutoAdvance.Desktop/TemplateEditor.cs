/*
 * Provides a WPF window for editing a dental template: an ordered set of slots, each with a label,
 * tooth numbers, an order, an X/Y position and an orientation. Edits go into a working copy,
 * _draft. Typing only sets _pending; Commit then parses the form into a new template, validates it
 * and swaps it in, so a failed parse leaves _draft untouched. Dirty compares the serialized draft
 * with the last saved JSON. New, Duplicate, Load and closing the window all ask ConfirmSwitch
 * first, except a close that follows a successful Save and close. Reload refills the list, form,
 * tooth chart and canvas from _draft, and the two static routines drive the window through routed
 * events, adding each passed check to a report list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using AutoAdvance.Core;
using Automation = System.Windows.Automation.AutomationProperties;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using ToggleButtonAutomationPeer = System.Windows.Automation.Peers.ToggleButtonAutomationPeer;

namespace AutoAdvance.Desktop;

sealed class TemplateEditor : Window {
    readonly TemplateStore _store;
    /// <summary>
    /// Draft hands out a snapshot, so a caller cannot change the editor's working copy through it.
    /// </summary>
    DentalTemplate _draft; internal DentalTemplate Draft=>_draft.Snapshot();
    /// <summary>
    /// _saved holds the JSON of the last saved or loaded state, and an empty string means the draft
    /// has never been saved. _baseline holds the JSON that Discard falls back to in that case.
    /// </summary>
    string _saved="", _baseline="";
    /// <summary>
    /// _loading is raised while code fills the controls, so their change handlers do not mark the
    /// draft as edited. _pending means the form holds text that Commit has not yet applied.
    /// _allowClose lets a close after Save and close skip the unsaved-changes prompt.
    /// </summary>
    bool _loading,_pending,_allowClose; string? _selected;
    /// <summary>
    /// When these hooks are set, they replace the unsaved-changes dialog, the store write and the
    /// open-file dialog. The routines below use them to choose outcomes without user input.
    /// </summary>
    internal Func<EditDecision>? Decide;
    internal Action<DentalTemplate>? SaveOverride;
    internal Func<string?>? LoadPathOverride;
    /// <summary>
    /// A draft that has never been saved is always dirty, because _saved is empty and no serialized
    /// template equals it.
    /// </summary>
    internal bool Dirty=>_pending || JsonSerializer.Serialize(_draft)!=_saved;
    readonly Canvas _canvas=new(){Width=DentalTemplate.CanvasWidth,Height=DentalTemplate.CanvasHeight}; readonly ListBox _list=new(){MinHeight=100,MaxHeight=140};
    readonly TextBox _name=new(),_label=new(),_teeth=new(),_order=new(),_x=new(),_y=new();
    readonly ComboBox _orientation=new(); readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap};
    internal readonly Button SaveButton=new(),SaveCloseButton=new(),CancelButton=new(),DuplicateButton=new(),NewButton=new(),LoadButton=new();
    readonly TextBlock _dirtyText=new();
    readonly StackPanel _toothChart=new(); readonly ComboBox _dentition=new(); readonly TextBlock _toothSummary=new(){TextWrapping=TextWrapping.Wrap};
    readonly Dictionary<int,ToggleButton> _toothButtons=new();
    /// <summary>
    /// A routed command with a Ctrl+S gesture, so the shortcut saves without closing the window.
    /// </summary>
    internal static readonly RoutedUICommand SaveCommand=new("Save","Save",typeof(TemplateEditor),new InputGestureCollection{new KeyGesture(Key.S,ModifierKeys.Control)});
    /// <summary>
    /// The template is copied on entry, and its serialization starts as both the saved state and
    /// the Discard baseline, so a freshly opened editor is clean.
    /// </summary>
    public TemplateEditor(TemplateStore store,DentalTemplate template){_store=store;_draft=template.Snapshot();_saved=_baseline=JsonSerializer.Serialize(_draft);
        Title=L.T("EditorTitle");Width=1220;Height=780;MinWidth=980;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;SetResourceReference(BackgroundProperty,"Surface");SetResourceReference(ForegroundProperty,"Text");_canvas.SetResourceReference(Panel.BackgroundProperty,"Preview");
        var root=new DockPanel{Margin=new Thickness(16)};Content=root;var bottom=new StackPanel{};DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(_status);bottom.Children.Add(_dirtyText);
        var footer=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,8,0,0)};bottom.Children.Add(footer);
        CancelButton.Content=L.T("Cancel");SaveButton.Content=L.T("Save");SaveCloseButton.Content=L.T("SaveClose");SaveCloseButton.FontWeight=FontWeights.Bold;SaveCloseButton.SetResourceReference(BackgroundProperty,"Selected");
        foreach(var b in new[]{CancelButton,SaveButton,SaveCloseButton}) footer.Children.Add(b);
        CancelButton.Click += (_,_) => Close();
        SaveButton.Click += (_,_) => Save();
        // _allowClose is set only after Save returns true, so a failed save leaves the window open
        // with the edits still in place.
        SaveCloseButton.Click += (_,_) => { if(Save()){_allowClose=true;Close();}};
        CommandBindings.Add(new CommandBinding(SaveCommand,(_,e)=>{Save();e.Handled=true;}));
        // Escape goes through Close, so it reaches the same Closing prompt as the window's close
        // button.
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){Close();e.Handled=true;}};
        // When ConfirmSwitch returns false, either because the user cancelled or because saving
        // failed, the close is cancelled.
        Closing+=(_,e)=>{if(!_allowClose && !ConfirmSwitch())e.Cancel=true;};
        var bar=new WrapPanel();DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
        // Each toolbar action runs inside Try, so an exception is shown in the status line instead
        // of escaping the click handler.
        void Btn(Button button,string key,Action action){button.Content=L.T(key);button.Click+=(_,_)=>Try(action);bar.Children.Add(button);}
        // The new template gets fresh GUID-based template and slot IDs and a single default slot.
        // With _saved emptied it stays dirty until it is first saved.
        Btn(NewButton,"New",()=>{if(!ConfirmSwitch())return;_draft=new DentalTemplate("custom-"+Guid.NewGuid().ToString("N"),L.T("MyTemplate"),[new("slot-"+Guid.NewGuid().ToString("N"),0,420,200,134,170,L.T("Position"),[])],false,1);_saved="";_baseline=JsonSerializer.Serialize(_draft);_selected=null;Reload();});
        // _saved is cleared so the duplicate counts as unsaved. _selected is kept, and Reload
        // falls back to the first slot if that ID no longer exists.
        Btn(DuplicateButton,"Duplicate",()=>{if(!ConfirmSwitch())return;_draft=_draft.Duplicate(_draft.Name+L.T("CopySuffix"));_saved="";_baseline=JsonSerializer.Serialize(_draft);Reload();});
        // Loaded content becomes the saved state, so an imported template opens clean. A null
        // path, from a cancelled dialog or the override, leaves the current draft as it is.
        Btn(LoadButton,"LoadJson",()=>{if(!ConfirmSwitch())return; var d=new OpenFileDialog{Filter=L.T("JsonFilter")};var path=LoadPathOverride is {} o?o():d.ShowDialog(this)==true?d.FileName:null;if(path is null)return;var imported=_store.Load(path);_draft=imported;_saved=JsonSerializer.Serialize(imported);_selected=null;Reload();});
        // Pending form text is committed first, so the exported file matches what the form shows.
        // Export does not ask ConfirmSwitch and does not change the saved state.
        Btn(new Button(),"ExportJson",()=>{Commit();var d=new SaveFileDialog{Filter=L.T("JsonFilter"),FileName=_draft.Id+".json"};if(d.ShowDialog(this)==true)CaptureSession.AtomicJson(d.FileName,_draft);});

        var form=new StackPanel{Width=275,Margin=new Thickness(14,0,0,10)};var scroll=new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(scroll,Dock.Right);root.Children.Add(scroll);
        // Gives each control its localized label as an automation name, so screen readers announce
        // the same text that is shown above it.
        void Field(string key,Control control){var label=L.T(key);form.Children.Add(new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,3)});Automation.SetName(control,label);form.Children.Add(control);}
        Field("TemplateName",_name);Field("Positions",_list);Field("Label",_label);
        AddToothPicker(form);
        Field("Teeth",_teeth);Field("Order",_order);Field("X",_x);Field("Y",_y);
        foreach(var o in new[]{"portrait","landscape"}.Select(x=>new ComboBoxItem{Tag=x,Content=L.T(x)}))_orientation.Items.Add(o);Field("Orientation",_orientation);
        Button ActionField(string key,Action action){var b=new Button{Content=L.T(key),Margin=new Thickness(0,8,0,0)};b.Click+=(_,_)=>Try(action);form.Children.Add(b);return b;}
        // Commit runs first, so pending field text is applied before Reload rewrites the fields.
        // The new slot takes Order equal to the current slot count, which puts it last; for
        // example, with three slots it gets order 3.
        ActionField("Apply",()=>{Commit();});ActionField("AddSlot",()=>{Commit();Editable();_draft=_draft with{Free=false,Slots=_draft.Slots.Append(new("slot-"+Guid.NewGuid().ToString("N"),_draft.Slots.Length,420,200,134,170,L.T("Position"),[])).ToArray()};Reload();});
        // The remaining slots are renumbered in their current order, 0 to n-1. Deleting the only
        // slot throws, which Try reports, so a template never ends up with no slots.
        ActionField("DeleteSlot",()=>{Commit();Editable();if(_selected is null)return;var slots=_draft.Slots.Where(s=>s.Id!=_selected).OrderBy(s=>s.Order).Select((s,i)=>s with{Order=i}).ToArray();if(slots.Length==0)throw new InvalidDataException();_draft=_draft with{Slots=slots};_selected=null;Reload();});
        root.Children.Add(new Viewbox{Stretch=Stretch.Uniform,Child=_canvas});
        // Commit(false) applies the previous slot's fields without a Reload, which would move the
        // list selection while this handler runs. Only after it succeeds does the requested slot
        // become _selected.
        _list.SelectionChanged += (_,_) => { if (_loading) return; var requested=(_list.SelectedItem as DentalSlot)?.Id; try { Commit(false); _selected = requested; Reload(); } catch(Exception ex){
            // On failure the list is put back on the slot whose fields are still invalid, with
            // _loading raised so this handler does not run again.
            _loading=true; _list.SelectedItem=_draft.Slots.FirstOrDefault(s=>s.Id==_selected); _loading=false; _status.Text=L.EditError(ex); } };
        foreach(var item in new[]{_name,_label,_teeth,_order,_x,_y})item.TextChanged+=(_,_)=>Changed();
        _orientation.SelectionChanged+=(_,_)=>Changed();Reload();
    }
    /// <summary>
    /// Edits made while the controls are being filled are ignored. Every other edit marks the form
    /// pending, which makes Dirty true until Commit or Save clears it.
    /// </summary>
    void Changed(){if(!_loading){_pending=true;Indicator();}}
    void Indicator(){_dirtyText.Text=L.T(Dirty?"Unsaved":"Saved");}
    /// <summary>
    /// Built-in templates are read-only. Any edit path that calls this throws before _draft
    /// changes.
    /// </summary>
    void Editable(){if(DentalTemplates.IsBuiltIn(_draft.Id))throw new InvalidOperationException(L.T("BuiltIn"));}
    void Try(Action action){try{action();}catch(Exception e){_status.Text=L.EditError(e);}}
    /// <summary>
    /// Returns true when the caller may go on to replace or close the draft. Save proceeds only if
    /// saving succeeds. Discard restores the last saved JSON, or the baseline if nothing was saved,
    /// and clears _pending. Any other decision returns false.
    /// </summary>
    bool ConfirmSwitch(){if(!Dirty)return true;var decision=Decide?.Invoke()??UiDialog.Unsaved(this);
        switch(decision){case EditDecision.Save:return Save();case EditDecision.Discard:_draft=JsonSerializer.Deserialize<DentalTemplate>(_saved.Length==0?_baseline:_saved)!;_pending=false;Reload();return true;default:return false;}}
    /// <summary>
    /// _loading stays raised while the list source and selection are replaced, so SelectionChanged
    /// does not commit or reload again.
    /// </summary>
    void Reload(){_loading=true;_name.Text=L.TemplateName(_draft);_list.ItemsSource=_draft.Slots.OrderBy(s=>s.Order).ToArray();
        var template=new FrameworkElementFactory(typeof(TextBlock));
        // The binding has no path, so it binds to the DentalSlot item itself, and SlotDisplay
        // turns the slot into its label text for this draft.
        template.SetBinding(TextBlock.TextProperty,new Binding{Converter=new SlotDisplay(_draft)});_list.ItemTemplate=new DataTemplate{VisualTree=template};
        // The current selection is kept if that slot still exists. Otherwise the first slot in the
        // array is selected, and the selection is null when there are no slots.
        _selected=(_draft.Slots.FirstOrDefault(s=>s.Id==_selected)?.Id)??_draft.Slots.FirstOrDefault()?.Id;
        _list.SelectedItem=_draft.Slots.FirstOrDefault(s=>s.Id==_selected);_loading=false;LoadFields();Draw();
        _status.Text=L.T(DentalTemplates.IsBuiltIn(_draft.Id)?"BuiltIn":"EditorHelp");Indicator();}
    void LoadFields(){_loading=true;var slot=_draft.Slots.FirstOrDefault(s=>s.Id==_selected);
        // Order is shown one-based. A slot whose orientation is "none" displays the orientation
        // implied by its size; for example, 220×170 shows landscape and 134×170 shows portrait.
        if(slot!=null){_label.Text=L.SlotLabel(_draft,slot);_teeth.Text=string.Join(" ",slot.Teeth);_order.Text=(slot.Order+1).ToString(CultureInfo.InvariantCulture);_x.Text=slot.X.ToString(CultureInfo.InvariantCulture);_y.Text=slot.Y.ToString(CultureInfo.InvariantCulture);var o=slot.Orientation=="none"?(slot.Width>slot.Height?"landscape":"portrait"):slot.Orientation;_orientation.SelectedIndex=o=="landscape"?1:0;}
        foreach(Control c in new Control[]{_name,_label,_teeth,_order,_x,_y,_orientation})c.IsEnabled=!DentalTemplates.IsBuiltIn(_draft.Id);
        // SyncTeeth runs last, because writing _teeth.Text under _loading still fires the chart's
        // own TextChanged handler, and the chart must match the final text.
        _loading=false;SyncTeeth();}
    void Commit(bool refresh=true)
    {
        // Editable comes after the _pending check, so an unedited built-in template commits as a
        // no-op instead of throwing.
        if(!_pending)return;Editable();
        var template=_draft with{Name=_name.Text};
        if(_selected!=null)
        {
            var original=_draft.Slots.Single(s=>s.Id==_selected);
            // The order field is one-based. Typing "3" asks for index 2, and any index outside 0
            // to slot count minus 1 is rejected.
            var requested=int.Parse(_order.Text,NumberStyles.Integer,CultureInfo.InvariantCulture)-1;
            if(requested<0 || requested>=_draft.Slots.Length)throw new InvalidDataException();
            // Tooth numbers may be separated by spaces, commas, semicolons or tabs. A token that
            // is not an integer makes int.Parse throw, and Commit stops before _draft changes.
            var teeth=_teeth.Text.Split([' ',',',';','\t'],StringSplitOptions.RemoveEmptyEntries).Select(s=>int.Parse(s,NumberStyles.Integer,CultureInfo.InvariantCulture)).ToArray();
            var orientation=(string)((ComboBoxItem)_orientation.SelectedItem).Tag;
            // A slot stored as "none" does not count as changed when the chosen orientation
            // matches its size. For example, a 220×170 "none" slot set to landscape keeps its
            // size.
            var orientationChanged=orientation!=original.Orientation && !(original.Orientation=="none"&&original.Width>original.Height==(orientation=="landscape"));
            // Only a real orientation change resizes the slot: portrait becomes 134×170 and
            // landscape becomes 220×170. Otherwise the width and height are kept.
            var edited=original with{Label=_label.Text,Teeth=teeth,X=double.Parse(_x.Text,NumberStyles.Float,CultureInfo.InvariantCulture),Y=double.Parse(_y.Text,NumberStyles.Float,CultureInfo.InvariantCulture),Orientation=orientation,Width=orientationChanged?orientation=="portrait"?134:220:original.Width,Height=orientationChanged?170:original.Height};
            // The edited slot is taken out of the ordered list, inserted at the requested index
            // and everything is renumbered. For example, with orders A0 B1 C2 D3, moving A to "3"
            // gives B0 C1 A2 D3.
            var slots=_draft.Slots.OrderBy(s=>s.Order).Where(s=>s.Id!=_selected).ToList();slots.Insert(requested,edited);template=template with{Slots=slots.Select((s,i)=>s with{Order=i}).ToArray()};
        }
        // Validate runs on the new copy. If it throws, _draft and _pending stay as they were, so
        // the editor remains dirty.
        template.Validate();_draft=template;_pending=false;if(refresh)Reload();else Indicator();
    }
    /// <summary>
    /// Editable runs before Commit, so a built-in template fails even with no pending text and
    /// never reaches the store. _saved is updated only after the write returns. On any failure the
    /// message is shown and the unchanged dirty state is left in place.
    /// </summary>
    bool Save(){try{Editable();Commit(true);if(SaveOverride is not null)SaveOverride(_draft);else _store.Save(_draft);_saved=JsonSerializer.Serialize(_draft);_pending=false;_status.Text=L.T("Saved");Indicator();return true;}catch(Exception ex){_status.Text=DentalTemplates.IsBuiltIn(_draft.Id)?L.T("BuiltIn"):L.EditError(ex);Indicator();return false;}}
    /// <summary>
    /// The canvas is rebuilt from scratch on each Draw, one bordered card per slot. The selected
    /// slot's card uses the accent border, and its number is shown one-based with two digits.
    /// </summary>
    void Draw(){_canvas.Children.Clear();foreach(var slot in _draft.Slots){var card=new Border{Width=slot.Width,Height=slot.Height,Background=Theme.Brush("Card"),BorderBrush=Theme.Brush(slot.Id==_selected?"Accent":"Border"),BorderThickness=new Thickness(2),Padding=new Thickness(8),Child=new TextBlock{Text=$"{slot.Order+1:00} · {L.SlotLabel(_draft,slot)}\n\n{string.Join(" · ",slot.Teeth)}",TextWrapping=TextWrapping.Wrap,FontSize=15},Cursor=Cursors.SizeAll};
        Canvas.SetLeft(card,slot.X);Canvas.SetTop(card,slot.Y);_canvas.Children.Add(card);
        // Each card's handlers share these locals: the pointer position where the drag started,
        // whether a drag is active, and the committed slot the drag moves from.
        Point start=default;bool dragging=false;var at=slot;
        // Commits pending text before switching to the clicked card, then moves the card to the
        // committed position so a typed X or Y is where the drag starts. A failed commit or a
        // built-in template aborts the drag before mouse capture.
        card.MouseLeftButtonDown+=(_,e)=>{try{Commit(false);Editable();at=_draft.Slots.First(s=>s.Id==slot.Id);Canvas.SetLeft(card,at.X);Canvas.SetTop(card,at.Y);_selected=slot.Id;_loading=true;_list.SelectedItem=at;_loading=false;LoadFields();start=e.GetPosition(_canvas);dragging=true;card.CaptureMouse();e.Handled=true;}
            catch(Exception ex){_status.Text=DentalTemplates.IsBuiltIn(_draft.Id)?L.T("BuiltIn"):L.EditError(ex);}};
        // The card follows the pointer offset from where the drag started and is clamped inside
        // the canvas. For example, with at.X at 100 and a move of 50, it goes to 150, but never
        // below 0 or past the canvas width minus the card width.
        card.MouseMove+=(_,e)=>{if(!dragging)return;var p=e.GetPosition(_canvas);Canvas.SetLeft(card,Math.Clamp(at.X+p.X-start.X,0,DentalTemplate.CanvasWidth-at.Width));Canvas.SetTop(card,Math.Clamp(at.Y+p.Y-start.Y,0,DentalTemplate.CanvasHeight-at.Height));};
        // The position is read back from the card and rounded to whole units. Only that slot's X
        // and Y change in a new draft; that differs from _saved, so Dirty becomes true. Reload
        // then redraws every card.
        card.MouseLeftButtonUp+=(_,e)=>{if(!dragging)return;dragging=false;card.ReleaseMouseCapture();_draft=_draft with{Slots=_draft.Slots.Select(s=>s.Id==slot.Id?s with{X=Math.Round(Canvas.GetLeft(card)),Y=Math.Round(Canvas.GetTop(card))}:s).ToArray()};Reload();e.Handled=true;};}}
    /// <summary>
    /// Fills every field, chooses landscape and presses Save by raising its routed Click event. It
    /// then reloads the saved file from the store and expects the slot at index 2, width 220, the
    /// new name and a clean editor.
    /// </summary>
    internal void RunSyntheticTests(){_name.Text="Gabarit édité";_label.Text="Case modifiée";_teeth.Text="11 21";_order.Text="3";_x.Text="100";_y.Text="200";_orientation.SelectedIndex=1;var id=_selected;SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var loaded=_store.Load(Path.Combine(_store.Root,_draft.Id+".json"));var final=loaded.Slots.Single(s=>s.Id==id);
        if(Dirty||final.Order!=2||final.Width!=220||loaded.Name!="Gabarit édité")throw new Exception("Editor routed save failed.");}
    /// <summary>
    /// Returns null unless every token parses, passes ValidTooth, is not repeated and there are at
    /// most 32 teeth. Empty text gives an empty array, not null. This check is stricter than
    /// Commit's, which accepts repeated tooth numbers.
    /// </summary>
    int[]? ParsedTeeth()
    {
        var tokens=_teeth.Text.Split([' ',',',';','\t'],StringSplitOptions.RemoveEmptyEntries);var values=new List<int>();
        foreach(var token in tokens){if(!int.TryParse(token,NumberStyles.Integer,CultureInfo.InvariantCulture,out var tooth)||!DentalTemplate.ValidTooth(tooth)||values.Contains(tooth))return null;values.Add(tooth);}
        return values.Count<=32?values.ToArray():null;
    }
    void AddToothPicker(Panel form)
    {
        // The chart sits between the label field and the text field, and edits the same _teeth
        // text that Commit reads.
        form.Children.Add(new TextBlock{Text=L.T("ToothChart"),TextWrapping=TextWrapping.Wrap});
        _dentition.Items.Add(L.T("Permanent"));_dentition.Items.Add(L.T("Deciduous"));_dentition.SelectedIndex=0;form.Children.Add(_dentition);
        Automation.SetName(_dentition,L.T("ToothChart"));form.Children.Add(_toothChart);form.Children.Add(_toothSummary);
        // Changing dentition only redraws the buttons. Editing the text re-checks them against the
        // parsed selection.
        _dentition.SelectionChanged+=(_,_)=>DrawTeeth();_teeth.TextChanged+=(_,_)=>SyncTeeth();
        DrawTeeth();
    }
    void DrawTeeth()
    {
        _toothChart.Children.Clear();_toothButtons.Clear();
        _toothChart.Children.Add(new TextBlock{Text=L.T("ToothSides"),FontSize=11,TextWrapping=TextWrapping.Wrap});
        // Index 0 is the permanent dentition, with the upper arch row first. Each row runs from
        // the patient's right side to the left, using FDI numbers.
        int[][] arches=_dentition.SelectedIndex==0
            ?[[18,17,16,15,14,13,12,11,21,22,23,24,25,26,27,28],[48,47,46,45,44,43,42,41,31,32,33,34,35,36,37,38]]
            :[[55,54,53,52,51,61,62,63,64,65],[85,84,83,82,81,71,72,73,74,75]];
        foreach(var arch in arches)
        {
            var row=new UniformGrid{Columns=arch.Length,Rows=1,Margin=new Thickness(0,4,0,4)};
            foreach(var tooth in arch)
            {
                var button=new ToggleButton{Style=(Style)FindResource("ToothToggle"),Content=tooth.ToString(),MinWidth=0,Padding=new Thickness(0,8,0,8),Margin=new Thickness(0),FontSize=10};
                _toothButtons.Add(tooth,button);Automation.SetName(button,L.F("ToothNumber",tooth));
                // A click starts from all teeth in the text, including those of the dentition not
                // shown, and toggles only this tooth. Invalid text, a built-in template or a
                // result over 32 teeth leaves the text alone and resyncs the buttons instead.
                button.Click+=(_,_)=>{var selected=ParsedTeeth();if(selected==null || DentalTemplates.IsBuiltIn(_draft.Id)){SyncTeeth();return;}var teeth=selected.ToHashSet();if(!teeth.Remove(tooth))teeth.Add(tooth);if(teeth.Count>32){SyncTeeth();return;}
                    var sorted=teeth.Order().ToArray();
                    // For example, text "11" plus a click on 21 gives "11 21". Setting the text
                    // fires TextChanged, which marks the form pending and re-checks the chart.
                    _teeth.Text=string.Join(" ",sorted);};row.Children.Add(button);
            }
            _toothChart.Children.Add(row);
        }
        SyncTeeth();
    }
    /// <summary>
    /// Buttons are checked from the parsed text. When the text does not parse, or the template is
    /// built-in, the chart is disabled so the user fixes the field first.
    /// </summary>
    void SyncTeeth(){var selected=ParsedTeeth();bool editable=!DentalTemplates.IsBuiltIn(_draft.Id);
        // A check mark is added to a selected button's text, not only its colour, so the selection
        // stays visible in any theme.
        foreach(var pair in _toothButtons){pair.Value.IsChecked=selected?.Contains(pair.Key)==true;pair.Value.IsEnabled=editable&&selected!=null;pair.Value.Content=(pair.Value.IsChecked==true?"✓\n":"")+pair.Key;pair.Value.Background=Theme.Brush(pair.Value.IsChecked==true?"Selected":"Card");}
        _toothSummary.Text=selected==null?L.T("InvalidTeethPending"):L.F("SelectedTeeth",string.Join(" · ",selected));}
    internal static async Task TestRoutes(Window owner,string root,List<string> report)
    {
        // Each editor works on an editable copy of the full-mouth template. Decide defaults to
        // Cancel, so unsaved-changes prompts refuse unless a check chooses another outcome.
        var store=new TemplateStore(Path.Combine(root,"templates"));TemplateEditor NewEditor()=>new(store,DentalTemplates.FullMouth().Duplicate("User label unchanged")){Owner=owner,Decide=()=>EditDecision.Cancel};
        void Check(bool ok,string name){PreferencesTests.Check(ok,name);report.Add("PASS "+name);}
        var editor=NewEditor();
        // Finds a button by its localized caption within the window's content and raises its Click
        // event.
        void Click(string key)=>PreferencesTests.Visuals<Button>((DependencyObject)editor.Content).Single(b=>Equals(b.Content,L.T(key))).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        editor.Show();await Task.Delay(80);
        var id=editor._selected;editor._label.Text="Pending label";editor._name.Text="Pending name";
        Check(editor.Dirty,"pending text dirty before Apply");
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var path=Path.Combine(store.Root,editor._draft.Id+".json");
        Check(!editor.Dirty && store.Load(path).Slots.First(s=>s.Id==id).Label=="Pending label","routed Save commits current fields and stable ID");
        // "1,25" does not parse under the invariant culture, so the save and close that follows
        // must fail and change nothing.
        var before=File.ReadAllText(path);editor._x.Text="1,25";
        editor.SaveCloseButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(editor.IsVisible && editor.Dirty && File.ReadAllText(path)==before,"invalid decimal Save and close leaves edits/file/window intact");
        editor._list.SelectedIndex=1;
        Check(editor._selected==id && editor._x.Text=="1,25","invalid pending fields prevent selection switch");
        editor._x.Text="100.25";editor._list.SelectedIndex=1;
        Check(editor._draft.Slots.Single(s=>s.Id==id).X==100.25,"valid selection switch commits previous fields invariantly");
        editor._label.Text="Shortcut pending";
        Check(SaveCommand.InputGestures.OfType<KeyGesture>().Any(g=>g.Key==Key.S&&g.Modifiers==ModifierKeys.Control),"Ctrl+S registered on routed Save command");
        SaveCommand.Execute(null,editor);
        Check(!editor.Dirty && editor.IsVisible,"routed shortcut Save commits without closing");
        editor._label.Text="Failure retained";
        editor.SaveOverride=_=>throw new IOException("Injected save failure");
        editor.SaveCloseButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(editor.Dirty && editor.IsVisible && editor._label.Text=="Failure retained","failed storage save keeps editor and fields");
        editor.SaveOverride=null;
        var savedBytes=File.ReadAllText(path);
        // Opening the file with FileShare.None makes the store's real write fail while the stream
        // is held, without a SaveOverride.
        using(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None)){
            editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(editor.IsVisible && editor.Dirty,"actual locked-file atomic save failure retains dirty editor");}
        Check(File.ReadAllText(path)==savedBytes,"actual save failure leaves previous file bytes unchanged");
        editor.Close();Check(editor.IsVisible && editor.Dirty,"X/Close Cancel decision retains edits");
        // Raises a preview key event directly, so the Escape handler runs without real keyboard
        // input.
        var escape=new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(editor),0,Key.Escape){RoutedEvent=Keyboard.PreviewKeyDownEvent};editor.RaiseEvent(escape);
        Check(escape.Handled && editor.IsVisible,"Escape Cancel decision retains editor");
        editor.NewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(editor._name.Text=="Pending name" && editor.Dirty,"New Cancel protects pending edits");
        editor.DuplicateButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(editor.Dirty && editor._draft.Id==Path.GetFileNameWithoutExtension(path),"Duplicate Cancel protects draft");
        editor.LoadPathOverride=()=>path;
        editor.LoadButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(editor.Dirty,"Load Cancel protects draft");
        editor.Decide=()=>EditDecision.Save;editor.Close();
        Check(!editor.IsVisible && store.Load(path).Slots.Any(s=>s.Label=="Failure retained"),"X Save decision persists pending changes");
        editor=NewEditor();editor.Show();editor._name.Text="Discard me";editor.Decide=()=>EditDecision.Discard;
        var unsaved=Path.Combine(store.Root,editor._draft.Id+".json");editor.CancelButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(!editor.IsVisible && !File.Exists(unsaved),"Cancel Discard never writes template");
        editor=NewEditor();editor.Show();editor._label.Text="Final pending";editor.SaveCloseButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(!editor.IsVisible && store.Load(Path.Combine(store.Root,editor._draft.Id+".json")).Slots.Any(s=>s.Label=="Final pending"),"primary Save and close commits fields without Apply");
        foreach(var decision in new[]{EditDecision.Save,EditDecision.Discard,EditDecision.Cancel}){
            editor=NewEditor();editor.Decide=null;editor.Show();editor._name.Text="Real dialog pending";
            // Decide is null here, so Close shows the real dialog. The queued callback runs while
            // that dialog is open, takes a screenshot and clicks the button for this decision.
            editor.Dispatcher.BeginInvoke(new Action(()=>{
                var dialog=editor.OwnedWindows.Cast<Window>().Single();
                MainWindow.Screenshot(dialog,$"image-edits-regression-confirm-{Theme.Effective}-{decision}.png");
                PreferencesTests.Visuals<Button>((DependencyObject)dialog.Content).Single(b=>Equals(b.Content,L.T(decision.ToString()))).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }));
            editor.Close();Check(editor.IsVisible==(decision==EditDecision.Cancel),$"actual unsaved dialog button {decision}");
            // An editor still open after Cancel is closed with Discard, so the next iteration
            // starts clean.
            if(editor.IsVisible){editor.Decide=()=>EditDecision.Discard;editor.Close();}
        }
        editor=new TemplateEditor(store,DentalTemplates.FullMouth()){Owner=owner};editor.Show();
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // A built-in template must not produce a file in the store.
        Check(!File.Exists(Path.Combine(store.Root,"builtin-fmx18.json")),"built-in Save protected");
        editor.DuplicateButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(!DentalTemplates.IsBuiltIn(editor._draft.Id) && editor.Dirty,"discoverable Duplicate creates editable dirty template");
        editor.Decide=()=>EditDecision.Discard;editor.Close();
        editor=NewEditor();editor.Show();
        // Actual Add Button, not just direct slot creation.
        editor.UpdateLayout();
        var beforeSlots=editor._draft.Slots.Length;
        Click("AddSlot");
        Check(editor.Dirty && editor._draft.Slots.Length==beforeSlots+1,"actual Add button dirty tracking");
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Click("DeleteSlot");
        Check(editor.Dirty && editor._draft.Slots.Length==beforeSlots,"actual Delete button dirty tracking");
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        editor._order.Text="2";editor._orientation.SelectedIndex=1;
        Check(editor.Dirty,"pending order and orientation selection dirty");
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Actual routed drag/drop of a card, including stable slot identity.
        var firstCard=editor._canvas.Children.OfType<Border>().First();
        var dragId=editor._draft.Slots[0].Id;
        // The mouse-down starts a drag. Setting the card's position stands in for pointer
        // movement, and the mouse-up then reads that position back into the draft.
        firstCard.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left){RoutedEvent=Mouse.MouseDownEvent});
        Canvas.SetLeft(firstCard,100);Canvas.SetTop(firstCard,100);
        firstCard.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,1,MouseButton.Left){RoutedEvent=Mouse.MouseUpEvent});
        Check(editor.Dirty && editor._draft.Slots.Single(s=>s.Id==dragId).X==100,"routed card drag/drop updates stable slot and dirty state");
        // A typed X that has not been committed must survive clicking its card. The mouse-down
        // commits it and starts the drag from that value.
        editor._x.Text="300";firstCard=editor._canvas.Children.OfType<Border>().First();
        firstCard.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,2,MouseButton.Left){RoutedEvent=Mouse.MouseDownEvent});
        firstCard.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,3,MouseButton.Left){RoutedEvent=Mouse.MouseUpEvent});
        Check(editor._draft.Slots.Single(s=>s.Id==dragId).X==300,"typed X kept when its card is clicked");
        editor.Decide=()=>EditDecision.Discard;editor.Close();
        // At a narrow and a wide size, the Save and close button must lie inside the content area,
        // allowing one pixel of slack, and must not be narrower than its desired width by more
        // than 9 pixels.
        foreach(var size in new (int,int)[]{(1000,650),(1280,800)}){
            editor=NewEditor();editor.Width=size.Item1;editor.Height=size.Item2;editor.Show();await Task.Delay(100);editor.UpdateLayout();
            var p=editor.SaveCloseButton.TransformToAncestor((Visual)editor.Content).TransformBounds(new Rect(editor.SaveCloseButton.RenderSize));
            var content=(FrameworkElement)editor.Content;MainWindow.Screenshot(editor,$"image-edits-regression-editor-{Theme.Effective}-{size.Item1}x{size.Item2}.png");
            Check(p.Bottom<=content.ActualHeight+1 && p.Right<=content.ActualWidth+1 && p.Top>0 && editor.SaveCloseButton.ActualWidth>=editor.SaveCloseButton.DesiredSize.Width-9,
                $"Spanish fixed footer fully arranged {size} bounds={p} content={content.ActualWidth}x{content.ActualHeight}");editor.Close();}
    }
    internal static async Task WorkflowRoutes(Window owner,string root,List<string> report)
    {
        // Unlike TestRoutes, this check throws on the first failure.
        void Check(bool value,string name){if(!value)throw new Exception("Tooth WPF: "+name);report.Add("PASS "+name);}
        var mixed=DentalTemplates.Bitewings().Duplicate("Mixed custom");
        var editor=new TemplateEditor(new TemplateStore(Path.Combine(root,"teeth")),mixed){Owner=owner};editor.Show();
        await Task.Delay(50);
        Check(editor._toothButtons.Keys.SequenceEqual([18,17,16,15,14,13,12,11,21,22,23,24,25,26,27,28,48,47,46,45,44,43,42,41,31,32,33,34,35,36,37,38]),
            "permanent arches exact FDI patient-right screen-left, upper above lower");
        editor._teeth.Text="11";Click(editor._toothButtons[21]);
        editor._dentition.SelectedIndex=1;Click(editor._toothButtons[55]);
        // 11 and 21 stay selected while the deciduous chart is shown, because each click rebuilds
        // the set from the full text.
        Check(editor.ParsedTeeth()!.Order().SequenceEqual([11,21,55]),"chart preserves hidden permanent teeth in mixed dentition");
        editor._dentition.SelectedIndex=0;
        Check(editor._toothButtons[11].IsChecked==true && editor._toothButtons[21].IsChecked==true,"chart and advanced field synchronize selected state");
        // Reads the tooth button through its automation peer, checking the accessible name and
        // Toggle state that assistive tools see.
        var peer=new ToggleButtonAutomationPeer(editor._toothButtons[11]);
        Check(peer.GetName()==L.F("ToothNumber",11) && peer.GetPattern(PatternInterface.Toggle) is System.Windows.Automation.Provider.IToggleProvider toggle && toggle.ToggleState==System.Windows.Automation.ToggleState.On,
            "accessible tooth names and selected Toggle state");
        editor._teeth.Text="11 nope";
        editor._dentition.SelectedIndex=1;
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Text that does not parse keeps Save failing and disables every chart button, while the
        // text and dirty state are kept as they were.
        Check(editor.Dirty && editor._teeth.Text=="11 nope" && editor._toothButtons.Values.All(b=>!b.IsEnabled),"invalid pending text retained, chart disabled, Save rejected");
        Check(editor._toothButtons.Keys.SequenceEqual([55,54,53,52,51,61,62,63,64,65,85,84,83,82,81,71,72,73,74,75]),
            "deciduous arches exact FDI order");
        editor._teeth.Text="11 21 55";
        editor.SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(!editor.Dirty && editor.Draft.Slots.Single(s=>s.Id==editor._selected).Teeth.Contains(55),
            "fixed Save commits chart and current fields without Apply");
        editor._teeth.Text="11 55";editor.Decide=()=>EditDecision.Cancel;editor.CancelButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(editor.IsVisible && editor.Dirty,"chart pending cancel protects edits");
        editor.Decide=()=>EditDecision.Discard;editor.CancelButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(!editor.IsVisible,"discard closes graphical editor");
        var builtIn=new TemplateEditor(new TemplateStore(Path.Combine(root,"teeth")),DentalTemplates.Bitewings()){Owner=owner};builtIn.Show();
        Check(builtIn._toothButtons.Values.All(b=>!b.IsEnabled),"built-in graphical picker protected");
        builtIn.DuplicateButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(builtIn._toothButtons.Values.All(b=>b.IsEnabled),"duplicate enables chart while preserving slot IDs");
        builtIn.Decide=()=>EditDecision.Discard;builtIn.Close();
        // Localized FR/EN/ES, light/dark, narrow/wide footer checks.
        foreach(var language in new[]{"fr","en","es"})foreach(var theme in new[]{"light","dark"})foreach(var window in new (int,int)[]{(1000,650),(1280,800)})
        {L.Apply(language);Theme.Apply(theme);
            var render=new TemplateEditor(new TemplateStore(Path.Combine(root,"render")),DentalTemplates.FullMouth().Duplicate("Synthetic mixed")){Owner=owner,Width=window.Item1,Height=window.Item2};
            render.Show();render._teeth.Text="11 21 55";await Task.Delay(40);render.UpdateLayout();
            MainWindow.Screenshot(render,$"image-edits-regression-teeth-{language}-{theme}-{window.Item1}.png");
            var footer=render.SaveButton.TransformToAncestor((Visual)render.Content).TransformBounds(new Rect(render.SaveButton.RenderSize));
            Check(footer.Bottom<=((FrameworkElement)render.Content).ActualHeight,$"fixed Save footer visible {language}{theme}{window.Item1}");
            render.Decide=()=>EditDecision.Discard;render.Close();}
    }
    /// <summary>
    /// Raises Click directly, so a button's handler runs without real pointer input.
    /// </summary>
    internal static void Click(ButtonBase button)=>button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    /// <summary>
    /// Converts a slot to its label for the list. Any other value passes through unchanged, and
    /// converting back is not supported.
    /// </summary>
    sealed class SlotDisplay(DentalTemplate template):System.Windows.Data.IValueConverter{public object Convert(object value,Type target,object parameter,CultureInfo culture)=>value is DentalSlot slot?L.SlotLabel(template,slot):value;public object ConvertBack(object value,Type target,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
}
