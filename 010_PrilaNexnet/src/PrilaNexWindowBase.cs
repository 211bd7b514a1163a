using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PrilaNex.net
{
    /// <summary>
    /// Base of the add-in's windows: a plain WPF window that can hide its caption buttons
    /// (LongOperationWindow has no close box; it closes itself when its operation ends).
    /// </summary>
    public class PrilaNexWindowBase : Window
    {
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public PrilaNexWindowBase()
        {
            SourceInitialized += (s, e) => ApplyCaptionButtons();
        }

        bool _ShowCaptionButtons = true;

        /// <summary>
        /// False removes the system menu with the minimize, maximize and close buttons.
        /// </summary>
        public bool ShowCaptionButtons
        {
            get { return _ShowCaptionButtons; }
            set
            {
                _ShowCaptionButtons = value;
                ApplyCaptionButtons();
            }
        }

        void ApplyCaptionButtons()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Before the window has a handle, SourceInitialized applies the setting later.
            if (hwnd == IntPtr.Zero) return;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            style = _ShowCaptionButtons ? (style | WS_SYSMENU) : (style & ~WS_SYSMENU);
            SetWindowLong(hwnd, GWL_STYLE, style);
        }
    }
}
