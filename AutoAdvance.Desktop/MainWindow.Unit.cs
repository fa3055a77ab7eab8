/*
 * Gives tests ways to drive the window without real input: raising click, key and drag events,
 * building image histories, reading preview pixels, and hashing storage trees to prove files were
 * left untouched.
 */
using System.Diagnostics; using System.Diagnostics.CodeAnalysis; using System.IO; using System.Reflection; using System.Runtime.InteropServices;
using System.Windows; using System.Windows.Automation.Peers; using System.Windows.Automation.Provider; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes; using AutoAdvance.Core;
namespace AutoAdvance.Desktop;public partial class MainWindow{
 /// <summary>
 /// A MenuItem is given MenuItem.ClickEvent because it does not raise ButtonBase.ClickEvent.
 /// </summary>
 internal static void Click(Control c)=>c.RaiseEvent(new(c is MenuItem?MenuItem.ClickEvent:ButtonBase.ClickEvent));
 /// <summary>
 /// The args are returned so that the caller can check Handled after the handlers have run.
 /// </summary>
 internal static KeyEventArgs SendKey(UIElement target,Key key,RoutedEvent route){KeyEventArgs e=new(Keyboard.PrimaryDevice,PresentationSource.FromVisual(target),0,key){RoutedEvent=route};target.RaiseEvent(e);return e;}
 internal static void ClickButton(Button b)=>b.RaiseEvent(new(ButtonBase.ClickEvent));
 /// <summary>
 /// Creates one operation per pair, in the given order, each with the source "manual".
 /// </summary>
 internal static ImageHistory History((string key,double value)[] values)=>new(Guid.NewGuid(),new('A',64),values.Select(v=>ImageOperation.Create(v.key,v.value,"manual",null)).ToArray(),values.Length,1);
 internal static void Press(Control b)=>b.RaiseEvent(new(b is MenuItem?MenuItem.ClickEvent:ButtonBase.ClickEvent));
 /// <summary>
 /// Throws on the first failed check, so the report lists only the checks that passed before it.
 /// </summary>
 private static void Check(bool result,string message,List<string> report){if(!result)throw new Exception(message);report.Add("PASS "+message);}
 private void SaveSettings(BrokerSettings cfg)=>CaptureSession.AtomicJson(_settingsPath,cfg);
 private void WindowResized(object sender,SizeChangedEventArgs e)=>FitText();
 /// <summary>
 /// Gives the upper-case hex SHA-256 of the whole file, read fully into memory.
 /// </summary>
 internal static string Hash(string path)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
 /// <summary>
 /// Keys are full paths, and session.lock is left out in every subdirectory.
 /// </summary>
 internal static Dictionary<string,string> HashTree(string directory)=>Directory.GetFiles(directory,"*",SearchOption.AllDirectories).Where(p=>System.IO.Path.GetFileName(p)!="session.lock").ToDictionary(p=>p,Hash);
 /// <summary>
 /// Files added since hashing are not noticed, and an empty map gives true.
 /// </summary>
 internal static bool Unchanged(Dictionary<string,string> hashes)=>hashes.All(p=>File.Exists(p.Key)&&Hash(p.Key)==p.Value);
 internal static void InvokeClick(Control button)=>button.RaiseEvent(new(button is MenuItem?MenuItem.ClickEvent:ButtonBase.ClickEvent));
 /// <summary>
 /// Single throws unless exactly one button on the canvas or in the overflow panel carries the
 /// slot.
 /// </summary>
 internal static BitmapSource? Preview(MainWindow w,PoolImage image)=>PreferencesTests.Visuals<Image>(w.MouthCanvas.Children.OfType<Button>().Concat(w.SlotsPanel.Children.OfType<Button>()).Single(b=>(int)b.Tag==image.Slot)).FirstOrDefault()?.Source as BitmapSource;
 /// <summary>
 /// Stride rounds bits up to whole bytes, so width 3 at 24 bpp gives (72+7)/8=9 bytes per row. Byte
 /// 0 is the first byte of the top-left pixel.
 /// </summary>
 internal static byte FirstByte(BitmapSource bitmap){var pixels=new byte[(bitmap.PixelWidth*bitmap.Format.BitsPerPixel+7)/8*bitmap.PixelHeight];bitmap.CopyPixels(pixels,(bitmap.PixelWidth*bitmap.Format.BitsPerPixel+7)/8,0);return pixels[0];}
 /// <summary>
 /// DragEventArgs has no public constructor, so reflection calls the non-public one with the data,
 /// no key states, Move, the target and the origin point.
 /// </summary>
 internal static DragEventArgs DragArgs(IDataObject data,DependencyObject target,RoutedEvent route){var e=(DragEventArgs)Activator.CreateInstance(typeof(DragEventArgs),BindingFlags.Instance|BindingFlags.NonPublic,null,new object[]{data,DragDropKeyStates.None,DragDropEffects.Move,target,default(Point)},null)!;e.RoutedEvent=route;return e;}
 internal static void Tap(Control b)=>b.RaiseEvent(new(b is MenuItem?MenuItem.ClickEvent:ButtonBase.ClickEvent));
}
