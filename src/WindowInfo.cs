using System;
using System.Windows;

namespace ComicDesk {
    /// <summary>One application window's handle and visible bounds.</summary>
    public sealed class WindowInfo {
        /// <summary>
        /// Rect is a struct, so editing a copy of Bounds leaves this field unchanged.
        /// </summary>
        public IntPtr Handle; public Rect Bounds;
    }
}
