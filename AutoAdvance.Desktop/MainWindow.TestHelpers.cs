using System.IO; using System.Windows; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading; using AutoAdvance.Core;
namespace AutoAdvance.Desktop;public partial class MainWindow{
 // State of RunEnhancementTests. It is static because Require writes into its report and
 // LoadLayoutSources, a method group handed to the layout windows, offers its source.
 static string reportPath=null!;static List<string> report=null!;static TwainSource source=null!;static CapturePreset preset=null!;static CaptureSession session=null!;static AdjustmentWindow editor=null!;
 static void Require(bool ok,string name)=>Check(ok,name,report);
 /// <summary>
 /// Only a refusal by argument exception counts as invalid; any other exception is a fault and
 /// propagates.
 /// </summary>
 static void ExpectInvalid(Action action,string name){var invalid=false;try{action();}catch(ArgumentException){invalid=true;}Require(invalid,name);}
 static Task<IReadOnlyList<TwainSource>> LoadLayoutSources()=>Task.FromResult<IReadOnlyList<TwainSource>>([source]);
 /// <summary>
 /// Polls at most 200 times at 25 ms, about 5 seconds, and returns quietly on timeout; the check
 /// that follows is what reports a failure.
 /// </summary>
 static async Task Wait(Func<bool> condition){for(int attempt=0;attempt<200&&!condition();attempt++)await Task.Delay(25);}
 /// <summary>
 /// The dispatcher is drained first, so a render queued by the last input has started before
 /// Rendering is read. Returns quietly after about 10 seconds; the check that follows reports it.
 /// </summary>
 static async Task Idle(AdjustmentWindow window){for(int attempt=0;attempt<400;attempt++){await window.Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);if(!window.Rendering&&window.Preview.Source is not null)return;await Task.Delay(25);}}
 /// <summary>
 /// Drawn at the device pixel size of the window's DPI, so the file shows what a user at that DPI
 /// sees. The root visual gives the client size; the frame is not drawn.
 /// </summary>
 internal static void Screenshot(Window window,string fileName){window.UpdateLayout();PreferencesTests.CaptureElement((FrameworkElement)VisualTreeHelper.GetChild(window,0),fileName);}
 /// <summary>
 /// Integer weights keep a flat grey exact: 299+587+114 is 1000, so a pixel of 30,30,30 gives 30
 /// and a flat fixture averages to its byte value with no rounding.
 /// </summary>
 static double AverageLuma(BitmapSource bitmap){var bgra=new FormatConvertedBitmap(bitmap,PixelFormats.Bgra32,null,0);var pixels=new byte[bgra.PixelWidth*bgra.PixelHeight*4];bgra.CopyPixels(pixels,bgra.PixelWidth*4,0);long sum=0;for(int i=0;i<pixels.Length;i+=4)sum+=(114*pixels[i]+587*pixels[i+1]+299*pixels[i+2])/1000;return (double)sum/(pixels.Length/4);}
 /// <summary>
 /// Point of the synthetic right-button gesture in the editor viewport's coordinates. A routed
 /// mouse event has no position of its own (GetPosition reads the real cursor), so an editor with
 /// TestInputBoundary set takes the gesture position from here.
 /// </summary>
 internal static Point GesturePoint{get;private set;}
 static void RightPress(double x,double y)=>Gesture(x,y,new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Right),Mouse.PreviewMouseDownEvent,Mouse.MouseDownEvent);
 static void RightMove(double x,double y)=>Gesture(x,y,new MouseEventArgs(Mouse.PrimaryDevice,Environment.TickCount),Mouse.PreviewMouseMoveEvent,Mouse.MouseMoveEvent);
 static void RightRelease(double x,double y)=>Gesture(x,y,new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Right),Mouse.PreviewMouseUpEvent,Mouse.MouseUpEvent);
 /// <summary>
 /// As with real input, the tunnelling event goes first and the same arguments then bubble, so a
 /// preview handler that marks it handled stops the bubble.
 /// </summary>
 static void Gesture(double x,double y,MouseEventArgs e,RoutedEvent preview,RoutedEvent bubble){GesturePoint=new(x,y);var surface=editor.Viewport.Surface;e.RoutedEvent=preview;surface.RaiseEvent(e);e.RoutedEvent=bubble;surface.RaiseEvent(e);}
}
