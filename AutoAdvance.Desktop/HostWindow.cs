/*
 * Makes a WPF window owned by a native window, but only after checking that the given handle is a
 * live window belonging to the given process ID. Every rejection or interop failure returns false
 * instead of throwing.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
namespace AutoAdvance.Desktop;

internal static class HostWindow
{
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    internal static bool Attach(Window window, string handle, string processId)
    {
        // NumberStyles.None accepts plain digits only; on a 32-bit process, handles above
        // uint.MaxValue are rejected so the cast below cannot truncate them.
        if (!ulong.TryParse(handle, NumberStyles.None, CultureInfo.InvariantCulture, out var hwnd)
            || hwnd == 0 || (nint.Size == 4 && hwnd > uint.MaxValue)
            || !uint.TryParse(processId, out var pid) || pid == 0)
        {
            return false;
        }
        var owner = (nint)(nuint)hwnd;
        if (!IsWindow(owner) || GetWindowThreadProcessId(owner, out var ownerPid) == 0 || ownerPid != pid)
        {
            return false;
        }
        try
        {
            new WindowInteropHelper(window).Owner = owner;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
