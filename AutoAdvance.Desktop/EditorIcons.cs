/*
 * Turns a WPF Button into a compact icon button: a stroked vector path built from geometry
 * mini-language data, coloured by the button's own Foreground, with a tooltip and accessibility
 * name taken from one required label. Icon applies sizing, content and labelling in that order.
 */
using System;
using System.Windows;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Automation = System.Windows.Automation;
using Data = System.Windows.Data;

namespace AutoAdvance.Desktop;
internal static class EditorIcons
{
    /// <summary>
    /// Geometry mini-language: M moves, L draws lines, Q a quadratic curve; Redo mirrors Undo about
    /// x = 10, so 8,2 becomes 12,2.
    /// </summary>
    internal const string Undo="M 8,2 L 2,8 8,14 M 3,8 L 12,8 Q 20,8 18,18";
    internal const string Redo="M 12,2 L 18,8 12,14 M 17,8 L 8,8 Q 0,8 2,18";
    /// <summary>
    /// Tooltips stay visible on disabled buttons, and the same label becomes the UI Automation name
    /// and help text; a blank label throws.
    /// </summary>
    internal static void Tip(Controls.Button button,string label){
        if(string.IsNullOrWhiteSpace(label))throw new ArgumentException("An icon requires a label.");
        button.ToolTip=new Controls.ToolTip{Content=label,PlacementTarget=button};
        Controls.ToolTipService.SetShowOnDisabled(button,true);
        Automation.AutomationProperties.SetName(button,label);Automation.AutomationProperties.SetHelpText(button,label);
    }
    internal static System.Windows.Shapes.Path Path(string data){
        var path=new System.Windows.Shapes.Path{Data=Media.Geometry.Parse(data),Width=18,Height=18,Stretch=Media.Stretch.Uniform,StrokeThickness=1.7,SnapsToDevicePixels=true};
        // Binding Stroke to the nearest ancestor Button's Foreground makes the icon follow
        // whatever colour the button shows.
        path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty,new Data.Binding("Foreground"){RelativeSource=new Data.RelativeSource(Data.RelativeSourceMode.FindAncestor,typeof(Controls.Button),1)});
        return path;
    }
    internal static void Compact(Controls.Button button){
        // A 32x32 minimum gives the 18x18 icon a usable click target.
        button.MinHeight=32;button.MinWidth=32;button.Padding=new Thickness(6,3,6,3);button.Margin=new Thickness(0,0,4,4);
        button.VerticalContentAlignment=VerticalAlignment.Center;button.UseLayoutRounding=true;Controls.ToolTipService.SetShowOnDisabled(button,true);
    }
    internal static void Icon(Controls.Button button,string data,string name){Compact(button);button.Content=Path(data);Tip(button,name);}
}
