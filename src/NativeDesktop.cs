using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ComicDesk {
    /// <summary>
    /// What the pet sees of the Windows desktop, in the device-independent units of Window.Left
    /// and Top. The program is system-DPI aware, so one scale turns device pixels into DIPs on
    /// every monitor.
    /// </summary>
    internal static class NativeDesktop {
        private const int GwlExStyle = -20;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;
        private const int LogPixelsX = 88;
        private const int DwmwaExtendedFrameBounds = 9;
        private const int DwmwaCloaked = 14;
        private const int MonitorDefaultToNearest = 2;
        /// <summary>Chromium browsers share their window class with other Chromium apps, so the process decides.</summary>
        private static readonly HashSet<string> Browsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "chrome", "msedge", "brave", "opera", "vivaldi", "chromium"
        };
        /// <summary>Read once: Windows() runs on every mouse move of a drag.</summary>
        private static readonly int Self = Process.GetCurrentProcess().Id;
        private static readonly Dictionary<int, string> processNames = new Dictionary<int, string>();
        private static double scale;

        [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public int Flags; }
        private delegate bool EnumProc(IntPtr handle, IntPtr data);

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr data);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr data);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr handle, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr handle, int index, int value);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr handle);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr handle, StringBuilder name, int capacity);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(NativePoint point, int flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr handle);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr handle, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr handle, int attribute, out NativeRect value, int size);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr handle, int attribute, out int value, int size);

        /// <summary>Device pixels per DIP, read once from the system DPI.</summary>
        private static double Scale {
            get {
                if (scale == 0) {
                    IntPtr dc = GetDC(IntPtr.Zero);
                    scale = GetDeviceCaps(dc, LogPixelsX) / 96.0;
                    ReleaseDC(IntPtr.Zero, dc);
                    if (scale <= 0) scale = 1;
                }
                return scale;
            }
        }

        private static Rect ToDips(NativeRect r) {
            return new Rect(r.Left / Scale, r.Top / Scale, Math.Max(0, r.Right - r.Left) / Scale, Math.Max(0, r.Bottom - r.Top) / Scale);
        }

        internal static Point Cursor() {
            NativePoint point;
            GetCursorPos(out point);
            return new Point(point.X / Scale, point.Y / Scale);
        }

        /// <summary>
        /// The cloud is a tool window, out of Alt+Tab. It refuses activation except while its editor
        /// is open, and is activated then so typing reaches the editor. Before the HWND exists there
        /// is nothing to mark; SourceInitialized marks it then.
        /// </summary>
        internal static void MarkTaskBubble(Window window, TaskBubbleContent content) {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            int style = GetWindowLong(handle, GwlExStyle) | WsExToolWindow;
            style = content.IsEditing ? style & ~WsExNoActivate : style | WsExNoActivate;
            SetWindowLong(handle, GwlExStyle, style);
            if (content.IsEditing && window.IsVisible && !window.IsActive) window.Activate();
        }

        /// <summary>
        /// The pet's windows never take activation, and a program in the background is handed no
        /// clicks on other programs' windows, so a popup it opens would not see a click outside.
        /// Brought to the foreground once, while the program still holds the last input, it does.
        /// </summary>
        internal static void BringToFront(Visual popup) {
            HwndSource source = PresentationSource.FromVisual(popup) as HwndSource;
            if (source != null) SetForegroundWindow(source.Handle);
        }

        /// <summary>
        /// The visible bounds of a window: its frame without the invisible resize border, or null
        /// when it is gone, hidden, minimised or cloaked on another virtual desktop.
        /// </summary>
        internal static Rect? Bounds(IntPtr handle) {
            if (!IsWindow(handle) || !IsWindowVisible(handle) || IsIconic(handle)) return null;
            int cloaked;
            if (DwmGetWindowAttribute(handle, DwmwaCloaked, out cloaked, sizeof(int)) == 0 && cloaked != 0) return null;
            NativeRect r;
            if (DwmGetWindowAttribute(handle, DwmwaExtendedFrameBounds, out r, Marshal.SizeOf(typeof(NativeRect))) != 0 && !GetWindowRect(handle, out r)) return null;
            return ToDips(r);
        }

        /// <summary>
        /// The other programs' visible, titled app windows, topmost first. Tool windows, the
        /// desktop and this program's own windows are left out.
        /// </summary>
        internal static List<WindowInfo> Windows() {
            List<WindowInfo> result = new List<WindowInfo>();
            EnumWindows(delegate(IntPtr handle, IntPtr data) {
                int process;
                GetWindowThreadProcessId(handle, out process);
                if (process == Self || GetWindowTextLength(handle) == 0 || (GetWindowLong(handle, GwlExStyle) & WsExToolWindow) != 0) return true;
                string kind = ClassName(handle);
                if (kind == "Progman" || kind == "WorkerW" || kind == "Shell_TrayWnd") return true;
                Rect? bounds = Bounds(handle);
                if (bounds.HasValue && bounds.Value.Width > 40 && bounds.Value.Height > 40) result.Add(new WindowInfo { Handle = handle, Bounds = bounds.Value });
                return true;
            }, IntPtr.Zero);
            return result;
        }

        /// <summary>The work area, taskbar excluded, of the monitor nearest to a point.</summary>
        internal static Rect WorkArea(Point point) {
            NativePoint device = new NativePoint { X = (int)Math.Round(point.X * Scale), Y = (int)Math.Round(point.Y * Scale) };
            MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            if (!GetMonitorInfo(MonitorFromPoint(device, MonitorDefaultToNearest), ref info)) return SystemParameters.WorkArea;
            return ToDips(info.Work);
        }

        /// <summary>
        /// The page area of a browser window, or null for any other window. Chromium browsers
        /// render the page into a child window of their own; Firefox does not, so its toolbars are
        /// taken as the top 80 DIPs.
        /// </summary>
        internal static Rect? PageArea(IntPtr handle) {
            string kind = ClassName(handle);
            bool chromium = kind == "Chrome_WidgetWin_1" && Browsers.Contains(ProcessName(handle));
            if (!chromium && kind != "MozillaWindowClass") return null;
            Rect? bounds = Bounds(handle);
            if (!bounds.HasValue) return null;
            if (!chromium) return new Rect(bounds.Value.Left, bounds.Value.Top + 80, bounds.Value.Width, Math.Max(1, bounds.Value.Height - 80));
            Rect page = Rect.Empty;
            EnumChildWindows(handle, delegate(IntPtr child, IntPtr data) {
                NativeRect r;
                if (ClassName(child) == "Chrome_RenderWidgetHostHWND" && IsWindowVisible(child) && GetWindowRect(child, out r)) {
                    Rect area = ToDips(r);
                    if (page.IsEmpty || area.Width * area.Height > page.Width * page.Height) page = area;
                }
                return true;
            }, IntPtr.Zero);
            if (page.IsEmpty || page.Width < 40 || page.Height < 40) return null;
            return page;
        }

        private static string ClassName(IntPtr handle) {
            StringBuilder name = new StringBuilder(256);
            GetClassName(handle, name, name.Capacity);
            return name.ToString();
        }

        private static string ProcessName(IntPtr handle) {
            int id;
            GetWindowThreadProcessId(handle, out id);
            string name;
            if (processNames.TryGetValue(id, out name)) return name;
            try {
                using (Process process = Process.GetProcessById(id)) name = process.ProcessName;
            } catch (ArgumentException) {
                name = "";
            } catch (InvalidOperationException) {
                name = "";
            }
            processNames[id] = name;
            return name;
        }
    }
}
