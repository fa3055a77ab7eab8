using System.Windows;
using System.Windows.Controls;

namespace AutoAdvance.Desktop;

/// <summary>
/// The window has no .xaml, so no generated code declares its named controls: InitializeComponent
/// (MainWindow.InitializeComponent.cs) builds them by hand and these are the fields it fills.
/// </summary>
public partial class MainWindow : Window
{
    internal ComboBox TemplateBox;
    internal ComboBox SourceBox;
    internal Button ImportButton;
    internal Button ExportButton;
    internal Button AcquireButton;
    internal Button StopButton;
    internal Button UndoButton;
    internal Button RedoButton;
    internal MenuItem ToolsMenu;
    internal MenuItem PreferencesButton;
    internal MenuItem ManageTemplatesButton;
    internal MenuItem ConfigButton;
    internal MenuItem RefreshButton;
    internal MenuItem NewButton;
    internal MenuItem RecoverButton;
    internal MenuItem AdjustButton;
    internal MenuItem DeleteButton;
    internal MenuItem RetakeButton;
    internal CheckBox AutoBox;
    internal CheckBox AutoStopBox;
    internal StackPanel TopToolbar;
    internal TextBlock CountText;
    internal TextBlock StatusText;
    internal TextBlock BuildText;
    internal Canvas MouthCanvas;
    internal Viewbox MouthFit;
    internal StackPanel SlotsPanel;
    internal ScrollViewer OverflowScroll;
    internal Expander OverflowExpander;
    internal Grid CaptureFooter;
}
