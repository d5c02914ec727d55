/*
 * Declares the user32 and kernel32 entry points and the blittable structs they marshal, plus two
 * helpers built on private imports. The public imports cover the message loop (PeekMessage,
 * GetMessage, TranslateMessage, DispatchMessage, PostThreadMessage), a low-level mouse hook
 * through SetWindowsHookEx and the MouseHook delegate, hot keys, clipboard listening and window
 * lookups. WindowText reads a window title into a fixed buffer, and SendMediaKey builds a key-down
 * and key-up pair of INPUT records for SendInput. ShowMessage is registered once when the type
 * loads, so every process that registers the same name gets the same message id.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Notchbox.Windows;

/// <summary>
/// The Win32 calls and types that the program uses.
/// </summary>
internal static class Native
{
    /// <summary>
    /// WhMouseLl is the hook kind passed to SetWindowsHookEx, and the Wm values are message ids to
    /// compare with Message.Id or the hook's message argument.
    /// </summary>
    public const int WhMouseLl = 14, WmMouseWheel = 0x020A;
    public const uint WmQuit = 0x0012, WmHotKey = 0x0312, WmClipboardUpdate = 0x031D, WmAppCommand = 0x0319;
    /// <summary>
    /// GaRoot is the flags argument for GetAncestor; NoRepeat is a modifier bit that can be
    /// combined with the modifiers given to RegisterHotKey.
    /// </summary>
    public const uint GaRoot = 2, NoRepeat = 0x4000;
    /// <summary>
    /// Registered rather than a WM_APP value, because a second launch broadcasts it to every
    /// top-level window.
    /// </summary>
    public static readonly uint ShowMessage = RegisterWindowMessage("Notchbox.Windows.Show");

    /// <summary>
    /// Matches the native POINT: two 32-bit ints in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point { public int X, Y; }

    /// <summary>
    /// Mirrors MSG field for field; PeekMessage and GetMessage fill it by layout, so the order and
    /// widths must stay. The IntPtr fields give the right size on both 32 and 64 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Message { public IntPtr Window; public uint Id; public IntPtr WParam, LParam; public uint Time; public Point Point; }

    /// <summary>
    /// Mirrors MSLLHOOKSTRUCT as read from the hook's data pointer; for a wheel message the high
    /// word of MouseData holds the wheel delta.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MouseHookData { public Point Point; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    /// <summary>
    /// Native code keeps only a function pointer to this delegate, so the instance passed to
    /// SetWindowsHookEx must stay referenced for as long as the hook is installed.
    /// </summary>
    public delegate IntPtr MouseHook(int code, IntPtr message, IntPtr data);

    /// <summary>
    /// INPUT holds a union as large as its mouse member, so two words pad the keyboard member to
    /// that size on both 32 and 64 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public IntPtr ExtraInfo; public uint Padding1, Padding2; }

    /// <summary>
    /// INPUT with only its keyboard member; Type selects which member of the union is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public KeyboardInput Keyboard; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint thread, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] public static extern bool PeekMessage(out Message message, IntPtr window, uint first, uint last, uint remove);
    [DllImport("user32.dll")] public static extern int GetMessage(out Message message, IntPtr window, uint first, uint last);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll")] public static extern IntPtr DispatchMessage(ref Message message);
    [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int hook, MouseHook callback, IntPtr module, uint thread);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string? name);
    [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] public static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr GetClipboardOwner();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string className, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);
    /// <summary>
    /// Returns how many of the given events were inserted into the input stream.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    public static string WindowText(IntPtr window)
    {
        // GetWindowText copies at most capacity minus one characters, so a longer title comes back
        // cut at 511; when the call fails the builder stays empty and the result is "".
        var text = new StringBuilder(512);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// Presses and releases a media key as an extended key. True when both events were sent.
    /// </summary>
    public static bool SendMediaKey(ushort key)
    {
        // The values for a keyboard record, the extended-key flag and the key-up flag, as
        // SendInput expects them.
        const uint Keyboard = 1, Extended = 1, KeyUp = 2;
        var inputs = new[]
        {
            new Input { Type = Keyboard, Keyboard = new KeyboardInput { Key = key, Flags = Extended } },
            new Input { Type = Keyboard, Keyboard = new KeyboardInput { Key = key, Flags = Extended | KeyUp } }
        };
        // Both events go in one call, so no other input can land between the press and the
        // release. The size comes from Marshal.SizeOf so the padding counts; any count below 2
        // means part of the pair was blocked.
        return SendInput(2, inputs, Marshal.SizeOf<Input>()) == 2;
    }
}
