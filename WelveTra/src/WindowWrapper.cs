/*
 * Exposes a native window handle, given directly or taken from a WPF Window, as a Windows Forms
 * IWin32Window, so WinForms calls that take an owner can accept it.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace WelveTra
{
    using System.Windows.Forms;

    public class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public WindowWrapper(Window window)
        {
            _hwnd = new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
