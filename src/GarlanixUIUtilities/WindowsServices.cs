/*
 * Wraps four user32 calls for the overlay windows, and the class keeps no state between calls.
 * SetWindowExTransparent reads a window's extended style and writes it back with the transparent
 * bit added, so clicks fall through. GetProcessWindowMiddlePoint finds the screen centre of
 * another process's main window. SetBackgroundBlur copies an accent policy into unmanaged memory,
 * passes it to the window by handle and frees it again. The structs use sequential layout so the
 * marshaller lays their fields out in declaration order for native code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GarlanixUIUtilities
{
    /// <summary>
    /// The Win32 calls that the overlay windows need.
    /// </summary>
    public static class WindowsServices
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WCA_ACCENT_POLICY = 19;
        private const int ACCENT_DISABLED = 0;
        private const int ACCENT_ENABLE_BLURBEHIND = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        /// <summary>
        /// Lets mouse input pass through the window to whatever is under it.
        /// </summary>
        public static void SetWindowExTransparent(IntPtr hwnd)
        {
            // Reading the current style first and ORing in the flag keeps the window's other
            // extended styles; writing WS_EX_TRANSPARENT alone would wipe them.
            int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT);
        }

        /// <summary>
        /// The middle of the process's main window in screen pixels, or (0,0) when it has none.
        /// </summary>
        public static Point GetProcessWindowMiddlePoint(int processId)
        {
            try
            {
                // Zero and negative ids skip the lookup and fall through to the (0,0) result.
                if (processId > 0)
                {
                    // GetProcessById throws for an id with no running process; the catch turns
                    // that into the (0,0) result plus a warning. MainWindowHandle is zero when the
                    // process has no main window.
                    IntPtr hwnd = Process.GetProcessById(processId).MainWindowHandle;
                    if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out RECT rect))
                    {
                        // The centre is the average of opposite edges, computed in doubles so an
                        // odd sum keeps its half: Left 100 and Right 301 give X 200.5.
                        return new Point((rect.Left + rect.Right) / 2.0, (rect.Top + rect.Bottom) / 2.0);
                    }
                }
            }
            catch (Exception ex)
            {
                GarlanixTracer.TraceWarning($"WindowsServices.GetProcessWindowMiddlePoint() - No window for process {processId}: {ex.Message}");
            }

            return new Point(0, 0);
        }

        /// <summary>
        /// Turns the blur behind the window on or off.
        /// </summary>
        public static void SetBackgroundBlur(Window window, bool isBlurEnabled)
        {
            AccentPolicy accent = new AccentPolicy { AccentState = isBlurEnabled ? ACCENT_ENABLE_BLURBEHIND : ACCENT_DISABLED };
            // The native side is told SizeOfData, so the size comes from the marshalled layout of
            // the struct, not from a hand count.
            int accentSize = Marshal.SizeOf(accent);
            IntPtr accentPtr = Marshal.AllocHGlobal(accentSize);
            try
            {
                // false because the freshly allocated block holds no earlier structure that would
                // need freeing first.
                Marshal.StructureToPtr(accent, accentPtr, false);
                WindowCompositionAttributeData data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    Data = accentPtr,
                    SizeOfData = accentSize
                };
                SetWindowCompositionAttribute(new WindowInteropHelper(window).Handle, ref data);
            }
            finally
            {
                // Freeing in finally means an exception from the handle lookup or the native call
                // can't leak the unmanaged block.
                Marshal.FreeHGlobal(accentPtr);
            }
        }
    }
}
