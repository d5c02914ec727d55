/*
 * Routes mouse-wheel turns over one window rectangle to a callback, even when that window is not
 * active, through a low-level mouse hook. The hook lives on a dedicated background thread with its
 * own message loop, which a low-level hook needs for its callback to be called. Other threads
 * change the target region through volatile fields. They post a private message so the hook thread
 * installs the hook when a region appears and removes it when the region is cleared.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace Notchbox.Windows
{
    sealed class MouseWheelRouter : IDisposable
    {
        /// <summary>
        /// Private thread message that makes the hook thread re-check whether the hook should be
        /// installed.
        /// </summary>
        const uint WmHookInvalidate = 0x8001;

        sealed class Region
        {
            public readonly int Left, Top, Right, Bottom;
            public readonly IntPtr Window;
            public Region(IntPtr window, int left, int top, int right, int bottom) { Window = window; Left = left; Top = top; Right = right; Bottom = bottom; }
            /// <summary>
            /// Bounds are half-open: with Left 0 and Right 100, x 99 is inside and x 100 is not.
            /// </summary>
            public bool Contains(Native.Point point) { return point.X >= Left && point.X < Right && point.Y >= Top && point.Y < Bottom; }
        }
        volatile Region region;
        volatile bool disposed;
        volatile uint threadId;
        IntPtr hook;
        /// <summary>
        /// Holds the delegate handed to SetWindowsHookEx so it is not garbage-collected while
        /// native code can still call it.
        /// </summary>
        readonly Native.MouseHook callback;
        readonly Action<int> scroll;
        public MouseWheelRouter(Action<int> scroll)
        {
            this.scroll = scroll; callback = OnMouse;
            new Thread(Run) { IsBackground = true, Name = "Notchbox wheel" }.Start();
        }
        public void Clear()
        {
            if (region == null) return;
            region = null; NotifyRegionChanged();
        }
        void NotifyRegionChanged()
        {
            if (threadId != 0) Native.PostThreadMessage(threadId, WmHookInvalidate, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Replaces the region only when something changed. Only the first region after none wakes
        /// the hook thread; later changes just swap the reference, which OnMouse reads on every
        /// event.
        /// </summary>
        public void SetBounds(IntPtr window, int left, int top, int right, int bottom)
        {
            Region old = region;
            if (old == null || old.Window != window || old.Left != left || old.Top != top || old.Right != right || old.Bottom != bottom)
            {
                region = new Region(window, left, top, right, bottom);
                if (old == null) NotifyRegionChanged();
            }
        }
        void Run()
        {
            // PeekMessage creates this thread's message queue, so messages posted by other threads
            // once threadId is set can arrive.
            threadId = Native.GetCurrentThreadId();
            Native.PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
            // A Dispose that ran before threadId was set could not post WM_QUIT, so the flag is
            // checked here as well.
            if (disposed) return;
            UpdateHook();
            try
            {
                // GetMessage returns 0 on the WM_QUIT from Dispose and -1 on error, and either one
                // ends the loop.
                for (Native.Message message; !disposed && Native.GetMessage(out message, IntPtr.Zero, 0, 0) > 0;)
                {
                    if (message.Id == WmHookInvalidate) UpdateHook();
                    else { Native.TranslateMessage(ref message); Native.DispatchMessage(ref message); }
                }
            }
            finally { if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; GC.KeepAlive(callback); }
        }
        /// <summary>
        /// Removes the hook when no region is set. Otherwise it installs one if none is installed
        /// and the router is not disposed. A failed install is logged and stays off until the next
        /// invalidate message.
        /// </summary>
        void UpdateHook()
        {
            if (region == null)
            {
                if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
                return;
            }
            if (hook != IntPtr.Zero || disposed) return;
            hook = Native.SetWindowsHookEx(Native.WhMouseLl, callback, Native.GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
                Log.Write(new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось включить прокрутку неактивной панели."));
        }
        IntPtr OnMouse(int code, IntPtr message, IntPtr data)
        {
            Region current = region;
            if (code >= 0 && message.ToInt64() == Native.WmMouseWheel && current != null && !disposed)
            {
                Native.MouseHookData detail = Marshal.PtrToStructure<Native.MouseHookData>(data);
                // Takes the event only if the point lies in the region, the top-level window under
                // the cursor is the region's window so covering windows keep their wheel input,
                // and that window is enabled.
                if (current.Contains(detail.Point) && Native.GetAncestor(Native.WindowFromPoint(detail.Point), Native.GaRoot) == current.Window && Native.IsWindowEnabled(current.Window))
                {
                    // The wheel delta is the signed high word of mouseData; for example 0xFF880000
                    // gives -120. Returning 1 swallows the event, but if scroll throws
                    // InvalidOperationException the event is passed on instead.
                    try { scroll((short)(detail.MouseData >> 16)); return new IntPtr(1); }
                    catch (InvalidOperationException) { }
                }
            }
            return Native.CallNextHookEx(hook, code, message, data);
        }
        /// <summary>
        /// Posts WM_QUIT so the loop ends and the finally block in Run unhooks on the hook thread.
        /// </summary>
        public void Dispose()
        {
            disposed = true; region = null;
            if (threadId != 0) Native.PostThreadMessage(threadId, Native.WmQuit, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
